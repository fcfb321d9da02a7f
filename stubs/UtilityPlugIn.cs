// Stand-in for the TV host's SDK, which can't be had here: the base class by which the host
// knows its plug-ins.
namespace Tizen.TV.Service.SAFSdk
{
    public abstract class UtilityPlugIn
    {
    }
}
