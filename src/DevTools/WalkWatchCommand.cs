/*
 * Runs a test-world check of settler walks. vc_walkwatch starts or stops a coroutine that every
 * quarter second reads each settler this computer owns. It records the settler's position, whether
 * it is walking, its goal, whether it is near a door and whether it has just arrived, and feeds
 * these to that settler's own WalkWatch. When a WalkWatch hands back a finished walk, Judge logs
 * it if it was a long way round or had a stop, and counts it. Door positions and hut walls are
 * rebuilt on every sample into static lists that Judge reads through HutAround.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// Walk watcher, test worlds only: watches every walk of every settler this computer runs, judged as
    /// a watching player would: each time one arrives, was the way it went longer than half as long
    /// again as the fair way; each time one stands still on its way, away from a door. What is counted is
    /// in logic (WalkWatch); this is the line per finding, then the counts.
    internal sealed class WalkWatchCommand : ConsoleCommand
    {
        public override string Name => "vc_walkwatch";
        public override string Help => "VikingColonies (test worlds): 'vc_walkwatch on|off': every walk of "
                                      + "every settler this computer runs, judged as a watching player would: "
                                      + "a long way round (over half as long again as the straight way, and "
                                      + "8 m) or standing still on the way (over 2 s, away from a door); "
                                      + "each in the log, and the counts when it's turned off";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // No argument, or anything other than "on" or "off", only prints the usage line.
            var how = args.Length > 0 ? args[0] : "";
            BuildCommand.Print(how == "on" ? WalkWatcher.Start() : how == "off" ? WalkWatcher.Stop() : "vc_walkwatch on|off");
        }
    }

    /// The watcher behind vc_walkwatch. One position read per settler a quarter of a second, each through
    /// its own WalkWatch (which is what carries a walk between the quarter seconds).
    internal static class WalkWatcher
    {
        private const float EverySeconds = 0.25f;
        // A settler counts as walking when a walk was asked for less than this long ago and it hasn't
        // arrived yet.
        private const float WalkingWithin = 0.6f;
        /// <summary>
        /// A settler standing closer than this on the ground plane to a door, and within 2.5 m of
        /// it in height, counts as near that door.
        /// </summary>
        private const float NearDoor = 3f;

        /// <summary>
        /// Non-null only while the loop runs; Loop sets it back to null itself when it leaves the
        /// test world, so Start works again afterwards.
        /// </summary>
        private static Coroutine s_running;
        private static readonly Dictionary<string, WalkWatch> s_watches = new Dictionary<string, WalkWatch>();
        /// <summary>
        /// The last ai.Arrivals count seen per settler; a change between two samples is read as one
        /// arrival.
        /// </summary>
        private static readonly Dictionary<string, int> s_arrivals = new Dictionary<string, int>();
        private static readonly List<Vector3> s_doors = new List<Vector3>();
        private static readonly List<Hut> s_huts = new List<Hut>();
        private static int s_walks, s_long, s_still;
        private static bool s_errorTold;

        /// A hut's walls (drawn in a little) and its door.
        private sealed class Hut { public Footprint Walls; public Vec3 Door; }

        public static string Start()
        {
            // A second Start leaves the running loop and its counts as they are.
            if (s_running != null) return "vc_walkwatch: already on";
            s_watches.Clear();
            s_arrivals.Clear();
            s_walks = s_long = s_still = 0;
            s_errorTold = false;
            s_running = Plugin.Instance.StartCoroutine(Loop());
            Log.Event("vc_walkwatch: on");
            return "vc_walkwatch: on: every settler's walk is judged; 'vc_walkwatch off' for the counts";
        }

        public static string Stop()
        {
            // Works when already off too, and then repeats the counts of the last run; these are
            // reset only by the next Start.
            if (s_running != null) Plugin.Instance.StopCoroutine(s_running);
            s_running = null;
            var total = $"vc_walkwatch: {s_walks} walks seen through, {s_long} a long way round, "
                        + $"{s_still} stood still on the way";
            Log.Event(total);
            return total;
        }

        private static IEnumerator Loop()
        {
            while (true)
            {
                // Waits first, so the first sample comes a quarter second after Start.
                yield return new WaitForSeconds(EverySeconds);
                if (ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
                {
                    s_running = null;
                    Log.Event("vc_walkwatch: off (out of the test world)");
                    yield break;
                }
                try { Sample(); }
                catch (Exception e)
                {
                    if (!s_errorTold) Log.Warn("vc_walkwatch: " + e.Message);   // once; a watcher may not throw outward
                    // Reset only by Start, so later errors in the same run are not logged.
                    s_errorTold = true;
                }
            }
        }

        private static void Sample()
        {
            if (Player.m_localPlayer == null) return;
            var now = Time.time;
            s_doors.Clear();
            // Rebuilt on every sample, since doors and huts can be built or removed while the
            // watch runs.
            foreach (var d in WorldScan.Doors()) if (d != null) s_doors.Add(d.transform.position);
            s_huts.Clear();
            foreach (var b in ColonyBuilding.All)
            {
                var c = b != null && b.IsValid ? b.GetComponent<ConstructionModule>() : null;
                // Camps, and buildings with no room footprint or no door, add no hut, so walks to
                // them are judged as straight ones.
                if (c == null || c.IsCamp || c.RoomFootprint == null) continue;
                var dor = HutDoors.DoorOf(c);
                if (dor != null) s_huts.Add(new Hut { Walls = c.RoomFootprint.Grow(-0.5f), Door = dor.transform.position.V() });
            }
            foreach (var c in Citizen.All)
            {
                if (c == null) continue;
                // A settler owned by another computer loses its watch, so if it comes back to this
                // computer it starts with a fresh WalkWatch.
                if (!c.IsOwner) { s_watches.Remove(c.Id); continue; }
                var ai = c.GetComponent<CitizenAI>();
                if (ai == null) continue;
                var at = c.transform.position;
                // For example, a walk asked for 0.4 s ago and not yet arrived counts as walking;
                // one asked for 0.7 s ago does not.
                var walkingNow = now - ai.LastWalkAt < WalkingWithin && !ai.WalkArrived;
                var nearADoor = false;
                for (var i = 0; !nearADoor && i < s_doors.Count; i++)
                    nearADoor = Utils.DistanceXZ(s_doors[i], at) < NearDoor
                                && Mathf.Abs(s_doors[i].y - at.y) < 2.5f;
                if (!s_watches.TryGetValue(c.Id, out var watch)) s_watches[c.Id] = watch = new WalkWatch();
                s_arrivals.TryGetValue(c.Id, out var lastArrivals);
                // arrivedAt is set only on a sample where the arrival count differs from the one
                // stored at the sample before.
                var arrivedAt = ai.Arrivals != lastArrivals ? (Vec3?)ai.ArrivedGoal.V() : null;
                s_arrivals[c.Id] = ai.Arrivals;
                var walk = watch.Sample(now, at.V(), walkingNow, ai.WalkGoal.V(), nearADoor, arrivedAt);
                if (walk.HasValue) Judge(c, walk.Value);
            }
        }

        private static Hut HutAround(Vec3 point)
        {
            // The first hut whose shrunken walls contain the point, or null when the point is
            // outside every hut.
            foreach (var h in s_huts) if (h.Walls.Contains(point)) return h;
            return null;
        }

        /// One line a finding.
        private static void Judge(Citizen c, WalkEnd walk)
        {
            // Empty status is logged as "-"; otherwise its localized text is used.
            var status = string.IsNullOrEmpty(c.Status) ? "-" : Localization.instance.Localize(c.Status);
            if (walk.Reached)
            {
                s_walks++;
                var fromHut = HutAround(walk.From);
                var toHut = HutAround(walk.Goal);
                // True when the two ends lie in different huts, or one end is inside a hut and the
                // other is not; with both ends outside, both huts are null and it is false.
                var across = !ReferenceEquals(fromHut, toHut);
                // By its door when the walk crosses a hut's walls.
                var fair = WalkCheck.FairWay(walk.From, walk.Goal, fromHut?.Walls, fromHut?.Door ?? walk.From,
                                             toHut?.Walls, toHut?.Door ?? walk.Goal);
                if (walk.LongWay(fair, across))
                {
                    s_long++;
                    Log.Info($"Walk watch: {c.CitizenName} took a long way round to {P(walk.Goal)}: walked "
                             + $"{walk.Walked:0} m for a fair way of {fair:0} m "
                             + $"({(across ? "by a hut's door" : "straight")}), from {P(walk.From)}, "
                             + $"in {walk.Seconds:0} s ('{status}')");
                }
            }
            // Checked separately from reaching the goal, so one walk can count both as a long way
            // and as a stop, and a walk that went elsewhere can still count as a stop.
            if (walk.StoodStill)
            {
                s_still++;
                Log.Info($"Walk watch: {c.CitizenName} stood still {walk.LongestStop:0.0} s on the way to "
                         + $"{P(walk.Goal)} (from {P(walk.From)}, "
                         + (walk.Reached ? "got there" : "went elsewhere") + $", '{status}')");
            }
        }

        /// <summary>
        /// Only X and Z, in invariant culture, so the decimal mark is a dot on any locale.
        /// </summary>
        private static string P(Vec3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", v.X, v.Z);
    }
}
