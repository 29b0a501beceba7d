// Stand-in for Jotunn.Utils.CompatibilityLevel: how far connected peers must have a plug-in for the network check.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        ClientMustHaveMod,
        ServerMustHaveMod,
        EveryoneMustHaveMod,
        OnlySyncWhenInstalled
    }
}
