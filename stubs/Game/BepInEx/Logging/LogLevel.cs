// Stand-in for BepInEx.Logging.LogLevel: the level a log line is written at.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32
    }
}
