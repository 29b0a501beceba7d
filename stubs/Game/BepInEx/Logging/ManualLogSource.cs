// Stand-in for BepInEx.Logging.ManualLogSource: a named log source writing "[Level: Source] text" to standard output.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console, where BepInEx instead raises LogEvent for its
            // listeners.
            System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
