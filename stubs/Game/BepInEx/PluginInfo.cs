// Stand-in for BepInEx.PluginInfo: what the loader knows of a loaded plug-in (its attribute).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }
}
