/*
 * Accumulates, per named part, the total elapsed time, the call count and the slowest single call,
 * measured with Stopwatch timestamps between a Start and its matching Stop. While On is false,
 * Start returns 0 and Stop ignores it, so timing calls left in place do almost no work.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VikingColonies.Config;

namespace VikingColonies
{
    // Developer instrumentation, off by default: a part timed where it runs, reported by `vc_perf`.
    internal static class Perf
    {
        public static bool On;

        public static long Start() => On ? Stopwatch.GetTimestamp() : 0;

        public static void Stop(string part, long start)
        {
            if (start == 0 || !On) return;
            long elapsed = Stopwatch.GetTimestamp() - start;
            // TryGetValue leaves 0 for a part seen the first time, so totals and counts start from
            // zero without a separate check.
            long got; s_total.TryGetValue(part, out got); s_total[part] = got + elapsed;
            int times; s_count.TryGetValue(part, out times); s_count[part] = times + 1;
            long worst; s_worst.TryGetValue(part, out worst);
            if (elapsed > worst || times == 0) s_worst[part] = elapsed;
        }

        public static void Clear()
        {
            s_total.Clear();
            s_worst.Clear();
            s_count.Clear();
        }

        public static string Report()
        {
            // Converts timestamp ticks to milliseconds: with a Frequency of 10,000,000, a total of
            // 25,000 ticks prints as 2.5 ms. Parts are listed with the largest total first.
            double toMs = 1000.0 / Stopwatch.Frequency;
            if (s_total.Count == 0) return "nothing measured";
            return string.Join("; ", s_total.OrderByDescending(p => p.Value)
                .Select(p => string.Format("{0} {1} times, {2:0.0} ms in all, slowest {3:0.0} ms",
                    p.Key, s_count[p.Key], p.Value * toMs, s_worst[p.Key] * toMs)));
        }

        private static readonly Dictionary<string, long> s_total = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> s_worst = new Dictionary<string, long>();
        private static readonly Dictionary<string, int> s_count = new Dictionary<string, int>();
    }
}
