/*
 * Holds three small static helpers: Log, which routes messages to Jotunn's logger, ModRandom,
 * which gives repeatable random values, and Perf, which times named parts of the code. Info goes
 * out only while Verbose is true, which is when either setting is on or the current world's name
 * marks it as a test world. Warnings and errors are also kept in a bounded, locked queue that
 * Recent copies out for bug reports. Perf records nothing until On is set; Start and Stop must
 * then be called in pairs around the measured code, and Report adds up what was gathered since the
 * last Clear.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies
{
    // What the mod says in the game's log. Info only shows when verbose
    // logging is on; warnings and errors are also kept for a bug report.
    internal static class Log
    {
        public static void Info(string message)
        {
            if (Verbose) Jotunn.Logger.LogInfo(message);
        }

        /// <summary>
        /// Written whatever the value of Verbose, unlike Info.
        /// </summary>
        public static void Event(string message) => Jotunn.Logger.LogInfo(message);

        public static void Warn(string message)
        {
            // The line is kept before it is logged, so it reaches the bug-report queue even if the
            // logger call throws.
            Keep("warning", message);
            Jotunn.Logger.LogWarning(message);
        }

        public static void Error(string message)
        {
            Keep("error", message);
            Jotunn.Logger.LogError(message);
        }

        // The latest warnings and errors — for a bug report; the log file may
        // have moved on by the time one is made.
        private static readonly Queue<string> s_recent = new Queue<string>();
        /// <summary>
        /// Once 40 lines are kept, each new line pushes out the oldest one.
        /// </summary>
        private const int RecentKept = 40;

        internal static IReadOnlyList<string> Recent
        {
            // Returns a copied array taken under the lock, so a caller can go through it while
            // other threads keep adding lines.
            get { lock (s_recent) return s_recent.ToArray(); }
        }

        private static void Keep(string level, string message)
        {
            string line = message ?? "";
            // A message of 500 characters keeps its first 400 followed by an ellipsis; a null
            // message is kept as an empty line.
            if (line.Length > 400) line = line.Substring(0, 400) + "…";
            lock (s_recent)
            {
                s_recent.Enqueue(BugReport.Clock(System.DateTime.Now) + " " + level + ": " + line);
                while (s_recent.Count > RecentKept) s_recent.Dequeue();
            }
        }

        /// <summary>
        /// The two settings use null-conditional checks, so before ColonyConfig.Bind has run they
        /// count as off and only the test-world check can turn verbose logging on.
        /// </summary>
        public static bool Verbose =>
            (ColonyConfig.VerboseLog?.Value ?? false) ||
            (ColonyConfig.CommandFile?.Value ?? false) ||
            InTestWorld;

        // A world whose name says it's for testing logs verbosely. The answer
        // is worked out once per world.
        private static ZNet s_worldChecked;
        private static bool s_testWorld;

        private static bool InTestWorld
        {
            get
            {
                var zn = ZNet.instance;
                if (zn == null) return false;
                // The cache is keyed on the identity of the ZNet object, so a new world or
                // session, which brings a new ZNet, is checked again, while repeated calls within
                // one world cost only a reference comparison.
                if (!ReferenceEquals(zn, s_worldChecked))
                {
                    s_worldChecked = zn;
                    s_testWorld = TestWorlds.IsTestWorld(zn.GetWorldName());
                }
                return s_testWorld;
            }
        }
    }

    // A value the mod picks by chance, always the same for the same purpose
    // and the same `who` — the same lottery ColonyRandom gives.
    internal static class ModRandom
    {
        /// <summary>
        /// All these methods pass through to ColonyRandom, so equal arguments always give equal
        /// results.
        /// </summary>
        public static float Value(string purpose, string who) =>
            ColonyRandom.Value(purpose, who);

        public static float Range(string purpose, string who, float min, float max) =>
            ColonyRandom.Range(purpose, who, min, max);

        public static int Range(string purpose, string who, int min, int maxExclusive) =>
            ColonyRandom.Range(purpose, who, min, maxExclusive);

        // A point inside a unit circle: an angle and a distance from the middle.
        public static Vector2 InsideUnitCircle(string purpose, string who)
        {
            float angle = Range(purpose, who, 0f, 6.2831855f);
            // Taking the square root of a uniform value spreads the points evenly over the disc's
            // area; without it they would bunch toward the middle.
            float radius = Mathf.Sqrt(Value(purpose, who));
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }

        // A point inside a unit sphere, found by rejecting points outside it;
        // the middle when none is found.
        public static Vector3 InsideUnitSphere(string purpose, string who)
        {
            for (int attempt = 0; attempt < 16; attempt++)
            {
                var point = new Vector3(
                    Range(purpose, who, -1f, 1f),
                    Range(purpose, who, -1f, 1f),
                    Range(purpose, who, -1f, 1f));
                if (point.sqrMagnitude <= 1f) return point;
            }
            return Vector3.zero;
        }

        // A turn about up.
        public static Quaternion Turn(string purpose, string who) =>
            Quaternion.Euler(0f, Range(purpose, who, 0f, 360f), 0f);
    }

    // Where the time of the mod's measured parts goes. Measuring is off until
    // `On` is set (the perf console command); each part records its count,
    // total and slowest time.
    internal static class Perf
    {
        public static bool On;

        /// <summary>
        /// Returns 0 while measuring is off, and Stop treats 0 as "nothing started". A part that
        /// starts before On is set is therefore skipped even if On is set before it stops.
        /// </summary>
        public static long Start() => On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;

        public static void Stop(string part, long start)
        {
            // Also drops a measurement when On is turned off between Start and Stop.
            if (start == 0 || !On) return;
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp() - start;
            // A part seen for the first time reads 0 from TryGetValue, so its first entry is
            // simply its own time.
            s_total.TryGetValue(part, out long total);
            s_total[part] = total + ticks;
            s_count.TryGetValue(part, out int count);
            s_count[part] = count + 1;
            s_worst.TryGetValue(part, out long worst);
            if (ticks > worst || count == 0) s_worst[part] = ticks;
        }

        public static void Clear()
        {
            s_total.Clear();
            s_worst.Clear();
            s_count.Clear();
        }

        public static string Report()
        {
            // Converts stopwatch ticks to milliseconds. At a frequency of 10,000,000 ticks per
            // second, a factor of 0.0001 turns a total of 25,000,000 ticks into "2500.0 ms".
            double toMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (s_total.Count == 0) return "nothing measured";
            var rows = new List<string>();
            // Rows are ordered by total time, largest first, so the costliest part leads the
            // report.
            foreach (var pair in System.Linq.Enumerable.OrderByDescending(s_total, p => p.Value))
                rows.Add(string.Format("{0} {1} times, {2:0.0} ms in all, slowest {3:0.0} ms",
                    pair.Key, s_count[pair.Key], pair.Value * toMs, s_worst[pair.Key] * toMs));
            return string.Join("; ", rows);
        }

        private static readonly Dictionary<string, long> s_total = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> s_worst = new Dictionary<string, long>();
        private static readonly Dictionary<string, int> s_count = new Dictionary<string, int>();
    }
}
