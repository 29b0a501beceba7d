// Stand-in for BepInEx.Bootstrap.Chainloader: the loader's table of loaded plug-ins by GUID.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
