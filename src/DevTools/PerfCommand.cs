/*
 * Measures frame times while the settlers' profiling counters run, in one of two modes, each as a
 * coroutine on the plugin. Run returns at once and prints the result once the window ends. The
 * default mode records unscaled frame times for 2–120 s. It then reports the average, the 95th
 * percentile and the worst frame, the settlers' cost per frame and per update, a breakdown by
 * work, gen-0 collections, and the Perf and WalkingMap reports. "drop" mode runs only in test
 * worlds and sets the timescale. It takes 3 s of baseline frames, then drops Wood repeatedly and
 * keeps the worst of the three frames after each drop, then restores the timescale. Both modes
 * share the static counters on CitizenAI and Perf, switching them on at the start and off at the
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using Jotunn.Entities;
using UnityEngine;


namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_perf [seconds]': measures frame times and the settlers' share of them over
    /// a window (default 20 s), so the cost of having many of them can be compared
    /// between worlds that aren't the same.
    /// </summary>
    internal sealed class PerfCommand : ConsoleCommand
    {
        public override string Name => "vc_perf";
        public override string Help =>
            "VikingColonies (test worlds): 'vc_perf [seconds]' measures frame " +
            "times and the settlers' share of them (default 20 s); " +
            "'vc_perf drop [count] [timescale]' drops Wood from your bag that " +
            "many times and measures the frames right after";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The property pattern also rejects a null args array.
            if (args is { Length: >= 1 } && args[0] == "drop")
            {
                if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
                // A missing or unreadable count gives 10; 80 is clamped to 50 and 0 to 1.
                var count = args.Length > 1 && int.TryParse(args[1], out var asked) ? Mathf.Clamp(asked, 1, 50) : 10;
                // Parsed with the invariant culture so "1.5" reads the same in any locale; clamped
                // to 0.5–5, default 1.
                var scale = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var asked2) ? Mathf.Clamp(asked2, 0.5f, 5f) : 1f;
                Plugin.Instance.StartCoroutine(MeasureDrops(count, scale));
                BuildCommand.Print($"vc_perf: dropping Wood {count} times at timescale {scale:0.#}");
                return;
            }
            // "drop" is handled first, so here a first argument that isn't a number gives 20; "1"
            // becomes 2 and "300" becomes 120.
            var seconds = args != null && args.Length >= 1 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var asked3)
                ? Mathf.Clamp(asked3, 2f, 120f) : 20f;
            Plugin.Instance.StartCoroutine(Measure(seconds));
            BuildCommand.Print($"vc_perf: measuring for {seconds:0} s");
        }

        private static IEnumerator MeasureDrops(int count, float scale)
        {
            var p = Player.m_localPlayer;
            if (p == null) yield break;
            // Kept so the timescale can be put back when the drops are done.
            var was = Time.timeScale;
            Time.timeScale = scale;
            var before = new List<float>();
            // The baseline uses real time, so it lasts 3 s whatever the timescale.
            var until = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
                before.Add(Time.unscaledDeltaTime * 1000f);
            }
            var after = new List<float>();
            // Only ProfileTicks is read in this mode, so it is the only CitizenAI counter zeroed.
            Perf.Clear();
            Perf.On = true;
            CitizenAI.ProfileTicks = 0;
            CitizenAI.Profiling = true;
            var wood = ObjectDB.instance.GetItemPrefab("Wood");
            // A missing Wood prefab ends the loop at once; the "after" figures then print as 0 of
            // 0 drops.
            for (var i = 0; i < count && wood != null; i++)
            {
                var bag = p.GetInventory();
                bag.AddItem(wood, 5);
                // The stack to drop is found by its prefab name.
                var item = bag.GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "Wood");
                yield return null;
                // Drops at most 5, fewer if the found stack is smaller.
                if (item != null) p.DropItem(bag, item, Mathf.Min(5, item.m_stack));
                // Keeps the worst of the three frames after the drop, one value per drop.
                var worst = 0f;
                for (var f = 0; f < 3; f++)
                {
                    yield return null;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime * 1000f);
                }
                after.Add(worst);
                // The real-time pause keeps one drop's frames apart from the next.
                yield return new WaitForSecondsRealtime(0.5f);
            }
            CitizenAI.Profiling = false;
            Perf.On = false;
            // Ticks to milliseconds: with a frequency of 10,000,000, 25,000,000 ticks give 2500
            // ms.
            var ms = CitizenAI.ProfileTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            var noticed = Citizen.All.Count(c => c != null);
            // Read before restoring and printed as "ran at", showing whether the timescale changed
            // during the run.
            var was2 = Time.timeScale;
            Time.timeScale = was;
            BuildCommand.Print($"vc_perf drop: timescale {scale:0.#} (ran at {was2:0.#}), {noticed} settlers loaded: " +
                $"frames before {before.Average():0.0} ms on average " +
                $"(worst {before.Max():0.0} ms); right after a drop {(after.Count > 0 ? after.Average() : 0f):0.0} ms on average " +
                $"(worst {(after.Count > 0 ? after.Max() : 0f):0.0} ms, of {after.Count} drops); the settlers' updates {ms:0} ms in all; " +
                $"parts: {Perf.Report()}");
        }

        private static IEnumerator Measure(float seconds)
        {
            var frames = new List<float>();
            // All shared counters are zeroed so the figures cover this window alone.
            CitizenAI.ProfileTicks = 0;
            CitizenAI.ProfileCalls = 0;
            CitizenAI.ProfileWorst = 0;
            CitizenAI.ProfileByWork.Clear();
            CitizenAI.ProfileCallsByWork.Clear();
            CitizenAI.ProfileWorstByWork.Clear();
            // Gen-0 count at the start; the difference is printed at the end.
            var collectionsBefore = System.GC.CollectionCount(0);
            Perf.Clear();
            Perf.On = true;
            CitizenAI.Profiling = true;
            var end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
                frames.Add(Time.unscaledDeltaTime * 1000f);
            }
            CitizenAI.Profiling = false;
            Perf.On = false;
            if (frames.Count == 0) yield break;
            frames.Sort();
            var avg = frames.Average();
            // On the sorted list: 1000 frames give index 950; count × 0.95 stays below count, so
            // the index is in range.
            var p95 = frames[(int)(frames.Count * 0.95f)];
            var worst = frames[frames.Count - 1];
            var settlerMs = CitizenAI.ProfileTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            var all = Citizen.All.Count(c => c != null);
            // Only settlers this peer owns are counted as run here.
            var loaded = Citizen.All.Count(c => c != null && c.IsOwner);
            BuildCommand.Print($"vc_perf: {frames.Count} frames in {seconds:0} s: {1000f / avg:0} fps on average, " +
                $"frame {avg:0.0} ms (95% under {p95:0.0} ms, worst {worst:0.0} ms); " +
                $"settlers {all} loaded, {loaded} run here; their updates {settlerMs / frames.Count:0.00} ms a frame " +
                $"({(loaded > 0 ? settlerMs * 1000 / Math.Max(1, CitizenAI.ProfileCalls) : 0):0} µs each, {(float)CitizenAI.ProfileCalls / frames.Count:0.0} a frame)");
            var toMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Works are sorted by total ticks, costliest first; each key also looks up its call
            // count and slowest update.
            var byWork = string.Join(", ", CitizenAI.ProfileByWork.OrderByDescending(w => w.Value)
                .Select(w => $"{w.Key} {w.Value * toMs / frames.Count:0.000} ms a frame ({w.Value * toMs * 1000 / Math.Max(1, CitizenAI.ProfileCallsByWork[w.Key]):0} µs each, " +
                             $"slowest {CitizenAI.ProfileWorstByWork[w.Key] * toMs:0.0} ms)"));
            BuildCommand.Print($"vc_perf: by work: {byWork}; slowest update {CitizenAI.ProfileWorst * toMs:0.00} ms; " +
                            $"{System.GC.CollectionCount(0) - collectionsBefore} garbage collections in {seconds:0} s");
            BuildCommand.Print("vc_perf: parts: " + Perf.Report());
            BuildCommand.Print("vc_perf: " + WalkingMap.Describe());
        }
    }
}
