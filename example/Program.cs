// Does the host's part: creates the plug-in and calls its public methods by name. Each line of
// standard input is a method name, then optionally a JSON array of its arguments.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

var plugin = new Tizen.TV.Service.ImageCachePlugin.ImageCachePlugin();
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0)
    {
        continue;
    }

    int space = line.IndexOf(' ');
    string name = space < 0 ? line : line.Substring(0, space);
    JArray arguments = space < 0 ? new JArray() : JArray.Parse(line.Substring(space + 1));
    MethodInfo method = plugin.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
    if (method == null)
    {
        Console.WriteLine("No public method " + name);
        continue;
    }

    object[] values = method.GetParameters()
        .Select((p, i) => i < arguments.Count ? arguments[i].ToObject(p.ParameterType) : p.DefaultValue)
        .ToArray();
    object result = method.Invoke(plugin, values);
    if (method.ReturnType != typeof(void))
    {
        Console.WriteLine(name + " returned " + result);
    }
}
