// Stand-in for the TV host's SDK, which can't be had here: the plug-in log. Writes one line per
// call with the level and the calling method's name, info to standard output and errors to
// standard error.
using System;
using System.Runtime.CompilerServices;

namespace Tizen.TV.Service.SAFCommonPluginLog
{
    public static class PluginLogger
    {
        public static void I(string message, [CallerMemberName] string caller = "")
        {
            Console.Out.WriteLine("I " + caller + ": " + message);
        }

        public static void E(string message, [CallerMemberName] string caller = "")
        {
            Console.Error.WriteLine("E " + caller + ": " + message);
        }
    }
}
