// Stand-in for Jotunn.Extensions.ConfigFileExtensions: Jotunn's shorthand for binding a setting with its description and range.
using BepInEx.Configuration;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// Binds a setting. A synced setting is one the server hands its clients; on the one machine
        /// the host runs, which is the server, every setting is the server's already.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null)
        {
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}
