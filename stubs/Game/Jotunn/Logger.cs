// Stand-in for Jotunn.Logger: Jotunn's static log, printing each line with its level to standard output.
using System;
using BepInEx.Logging;

namespace Jotunn
{
    public class Logger
    {
        private static readonly ManualLogSource s_source = new ManualLogSource(Main.ModName);

        public static void LogError(object data) => s_source.Log(LogLevel.Error, data);
        public static void LogWarning(object data) => s_source.Log(LogLevel.Warning, data);
        public static void LogInfo(object data) => s_source.Log(LogLevel.Info, data);
        public static void LogDebug(object data) => s_source.Log(LogLevel.Debug, data);
    }
}
