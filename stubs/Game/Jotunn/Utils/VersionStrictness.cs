// Stand-in for Jotunn.Utils.VersionStrictness: how much of a plug-in's version connected peers must share.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }
}
