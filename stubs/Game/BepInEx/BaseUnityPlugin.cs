// Stand-in for BepInEx.BaseUnityPlugin: the plug-in base class, giving its settings file, log source and info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Plug-in class " + GetType().FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = Info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
