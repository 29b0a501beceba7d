/*
 * Routes the mod's messages to the Jotunn logger at three levels: Info only while Verbose is on,
 * Event always, and Warn and Error always. Warn and Error are also copied into a short in-memory
 * list of recent lines for bug reports. Verbose is recomputed on every call from two settings and
 * from whether the current world is a test world; the test-world answer is cached per ZNet
 * instance.
 */
using System;
using System.Collections.Generic;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies
{
    // Two kinds of console output. warn/event are for things a player may want to read; verbose-only
    // for anything hot. Verbose output also turns on in command-file mode and in the test world.
    internal static class Log
    {
        public static void Info(string message)
        {
            if (Verbose) Jotunn.Logger.LogInfo(message);
        }

        public static void Event(string message)
        {
            Jotunn.Logger.LogInfo(message);
        }

        public static void Warn(string message)
        {
            Keep("warning", message);
            Jotunn.Logger.LogWarning(message);
        }

        // Errors are kept exactly like warnings.
        public static void Error(string message)
        {
            Keep("error", message);
            Jotunn.Logger.LogError(message);
        }

        // The most recent warnings and errors, surfaced in a bug report (BugReportCommand). Kept
        // unconditionally, and kept short: the report is a few lines, not a log.
        private const int RecentKept = 40;
        private static readonly Queue<string> s_recent = new Queue<string>();

        internal static IReadOnlyList<string> Recent
        {
            // Returns a copy taken under the lock, so a caller can walk it while other threads
            // keep logging.
            get { lock (s_recent) { return s_recent.ToArray(); } }
        }

        private static void Keep(string level, string message)
        {
            string text = message ?? "";
            // Long messages are cut to their first 400 characters plus an ellipsis, so a bug
            // report stays short.
            if (text.Length > 400) text = text.Substring(0, 400) + "…";
            lock (s_recent)
            {
                // The queue is trimmed after each add, so it never holds more than RecentKept (40)
                // lines and the oldest leaves first; the lock is the same one Recent takes.
                s_recent.Enqueue(BugReport.Clock(DateTime.Now) + " " + level + ": " + text);
                while (s_recent.Count > RecentKept) s_recent.Dequeue();
            }
        }

        /// <summary>
        /// Either setting may be null before ColonyConfig.Bind has run, and each then counts as
        /// off.
        /// </summary>
        public static bool Verbose => (ColonyConfig.VerboseLog?.Value ?? false) || (ColonyConfig.CommandFile?.Value ?? false) || InTestWorld;

        // The test world, named through TestWorlds - remembered per world, since Verbose is asked
        // before every line.
        private static ZNet s_worldChecked;
        private static bool s_testWorld;

        private static bool InTestWorld
        {
            get
            {
                ZNet world = ZNet.instance;
                if (world == null) return false;
                // Compared by reference: a new ZNet, after another world is loaded, triggers one
                // fresh name check, and that answer is reused for every line after it.
                if (!ReferenceEquals(world, s_worldChecked))
                {
                    s_worldChecked = world;
                    s_testWorld = TestWorlds.IsTestWorld(world.GetWorldName());
                }
                return s_testWorld;
            }
        }
    }
}
