/*
 * Provides a test-world console command that reports nearby guards, marks huts whose stop spots
 * should fail, stands the player beside a guard, or runs a long scripted check of one watchtower's
 * two guards. Run dispatches on the first argument, and the picture and test paths run as
 * coroutines on the plugin's MonoBehaviour, so they carry on over many frames after Run returns.
 * The test resets the shared static counters and starts Sample to poll both guards every half
 * second while rounds run. It drives each step through GuardJob's test hooks and logs each verdict
 * through Check. Done ends every test path: it clears the sampling flag and the block list and
 * prints the tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;
using ConsoleCommand = Jotunn.Entities.ConsoleCommand;

namespace VikingColonies.DevTools
{
    // vc_guardrounds, for test worlds. With no arguments it prints each guard within 120 m: their tower, whether they are on a round, its stops and where
    // on it they are, and each tower's outline. 'block WHAT' (a hut's id or type) makes that hut's stop spots fail, for trying the skip; 'block off' clears it.
    // 'pause' and 'post' stand the player 8 m off a guard. 'test' runs checks of the nearest tower's pair of guards: rounds along the outline, a different
    // order, one out at a time, a skipped stop, a fight on a round, the alarm and Hold post.
    internal sealed class GuardRoundsCommand : ConsoleCommand
    {
        public override string Name => "vc_guardrounds";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_guardrounds' prints each guard within 120 m: tower, place, on a round, its stops, where on it, the " +
            "outline; 'vc_guardrounds block <hut id or type>|off' makes a hut's stop spots fail; 'vc_guardrounds pause' sends a guard of the " +
            "nearest tower on a round and stands you 8 m off them at their first pause; 'vc_guardrounds post' 8 m off a guard on watch there; " +
            "'vc_guardrounds test' checks the nearest tower's rounds (a loop of the outline, a different order, one out at a time, a skip, a fight, " +
            "the alarm, Hold post)";

        public override bool IsCheat => true;

        /// <summary>
        /// Invariant culture keeps logged distances and times written with a dot, whatever the
        /// machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Shared by Test, Sample and Check; Test resets them at its start, and nothing else does.
        /// </summary>
        private static int s_pass, s_fail, s_mostOut, s_fewestNear, s_looks;
        /// <summary>
        /// Sample loops only while this is true; Test sets it before the first round, clears it
        /// before the pair check, and Done clears it again so the sampler stops on every way out of
        /// the test.
        /// </summary>
        private static bool s_sampling;
        /// <summary>
        /// Looked up lazily in UnderARoof; zero means the mask has not been fetched yet.
        /// </summary>
        private static int s_roofMask;

        public override void Run(string[] args)
        {
            // Nothing runs without a local player, a running network and a world that TestWorlds
            // accepts; otherwise only the message is printed.
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardrounds: test worlds only");
                return;
            }

            // 'test' and 'pause'/'post' wait for guards to move, so they run as coroutines and Run
            // returns at once.
            if (args.Length > 0 && args[0] == "test")
            {
                Plugin.Instance.StartCoroutine(Test(player));
                return;
            }

            if (args.Length > 0 && (args[0] == "pause" || args[0] == "post"))
            {
                Plugin.Instance.StartCoroutine(Picture(player, args[0] == "pause"));
                return;
            }

            // 'block' needs a second argument; 'block' on its own falls through to the listing
            // below.
            if (args.Length > 1 && args[0] == "block")
            {
                if (args[1] == "off")
                {
                    GuardJob.BlockedForTest.Clear();
                    Log.Event("vc_guardrounds: block off");
                    return;
                }
                // An exact id wins; otherwise the nearest valid hut whose type id matches is
                // taken, so only the closest hut of that type is blocked.
                var hut = ColonyBuilding.FindById(args[1])
                          ?? ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == args[1])
                              .OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).FirstOrDefault();
                if (hut == null)
                {
                    Log.Event("vc_guardrounds: block: no hut '" + args[1] + "'");
                    return;
                }
                // The id stays in GuardJob's static list until 'block off', the end of the test's
                // skip step, or Done clears it.
                GuardJob.BlockedForTest.Add(hut.Id);
                Log.Event("vc_guardrounds: block " + hut.TypeId + " " + hut.Id);
                return;
            }

            // The 120 m is a full 3D distance, so height differences count toward it.
            var guards = Guards().Where(g => Vector3.Distance(g.Key.transform.position, player.transform.position) <= 120f).ToList();
            foreach (var g in guards)
            {
                Log.Event("vc_guardrounds: " + Describe(g.Key, g.Value));
            }
            // Each tower is listed once; its outline is read from the first guard, in name order,
            // that belongs to it.
            var towers = guards.Select(g => g.Value.TowerForTest).Where(t => t != null).Distinct();
            foreach (var tower in towers)
            {
                var job = guards.First(g => g.Value.TowerForTest == tower).Value;
                Log.Event("vc_guardrounds: tower " + tower.Id + ": outline " + string.Join(", ", job.OutlineForTest().Select(h => HutName(h.Id)).ToArray()));
            }
            Log.Event($"vc_guardrounds: {guards.Count} guards");
        }

        /// <summary>
        /// Builds one line per guard. Each arrival is printed with one decimal, and NaN prints as
        /// "skip", e.g. walked=[2.1, skip, 3.4].
        /// </summary>
        private static string Describe(Citizen c, GuardJob job)
        {
            var stops = job.RoundStopsForTest;
            var arrivals = job.RoundArrivalsForTest;
            return string.Format(Inv, "{0} tower={1} round={2} at={3} of {4} stops ({5}) walked=[{6}] skips={7} status={8}",
                c.CitizenName, job.TowerForTest != null ? job.TowerForTest.Id : "-", job.OnRoundForTest ? 1 : 0, job.RoundIndexForTest, stops.Count,
                string.Join(", ", stops.Select(HutName).ToArray()), string.Join(", ", arrivals.Select(a => float.IsNaN(a) ? "skip" : a.ToString("0.0", Inv)).ToArray()),
                job.SkipsForTest, c.Status);
        }

        private static string HutName(string id)
        {
            // When the hut can no longer be found, the raw id is printed instead of its type.
            var hut = ColonyBuilding.FindById(id);
            return hut != null ? hut.TypeId : id;
        }

        /// <summary>
        /// Collects every citizen whose CitizenAI job is a GuardJob. Citizens without a CitizenAI,
        /// or with another job, give a null value and are dropped. The ordinal sort by name fixes
        /// which guard is guards[0] wherever the list is built.
        /// </summary>
        private static List<KeyValuePair<Citizen, GuardJob>> Guards()
        {
            return Citizen.All.Where(c => c != null).Select(c => new KeyValuePair<Citizen, GuardJob>(c, c.GetComponent<CitizenAI>()?.JobForTest as GuardJob))
                .Where(g => g.Value != null).OrderBy(g => g.Key.CitizenName, StringComparer.Ordinal).ToList();
        }

        private static void Check(string what, bool ok)
        {
            // Every verdict goes through here, so the pass and fail counts match the logged PASS
            // and FAIL lines.
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_guardrounds: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        private static void Done()
        {
            // Clearing the block list here means a test that stops early does not leave a hut
            // failing its stops.
            s_sampling = false;
            GuardJob.BlockedForTest.Clear();
            Log.Event($"vc_guardrounds: done, {s_pass} passed, {s_fail} failed");
        }

        /// <summary>
        /// Each look counts how many of the given guards are on a round, and how many stand within
        /// 5 m (flat) of their post. Only the largest count out and the smallest count near are
        /// kept. A destroyed guard counts as neither.
        /// </summary>
        private static IEnumerator Sample(List<KeyValuePair<Citizen, GuardJob>> guards)
        {
            while (s_sampling)
            {
                int out_ = guards.Count(g => g.Key != null && g.Value.OnRoundForTest);
                int near = guards.Count(g => g.Key != null && Utils.DistanceXZ(g.Key.transform.position, g.Value.PostSpot) <= 5f);
                s_mostOut = Mathf.Max(s_mostOut, out_);
                // s_fewestNear starts at int.MaxValue, so the first look always sets it.
                s_fewestNear = Mathf.Min(s_fewestNear, near);
                s_looks++;
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Casts a ray 20 m straight up, hitting only building pieces; any hit means something is
        /// overhead.
        /// </summary>
        private static bool UnderARoof(Vector3 at)
        {
            if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("piece", "piece_nonsolid");
            // Without a ZoneSystem, the spot's own height stands in for the ground height.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            // The ray starts half a metre above the higher of the ground and the spot, so the
            // surface the spot stands on is below the ray's start.
            var start = new Vector3(at.x, Mathf.Max(ground, at.y) + 0.5f, at.z);
            return Physics.Raycast(start, Vector3.up, 20f, s_roofMask);
        }

        /// <summary>
        /// Holds what Follow records of one round. Spots counts the distinct stop spots seen, and
        /// each Spots* field counts how many of them passed that test. Bad lists the failures, one
        /// entry each.
        /// </summary>
        private sealed class Walked
        {
            public List<string> Stops = new List<string>();
            public List<float> Arrivals = new List<float>();
            public bool Ended, BackAtPost;
            public int Spots, SpotsOutside, SpotsOpen, SpotsInside;
            public string Bad = "";
        }

        // One round, to the end of it. each() is handed the time the round has gone on, for the monster's spawning.
        private static IEnumerator Follow(Citizen g, GuardJob job, Walked walked, Action<float> each = null, bool waitBack = true)
        {
            // This is the stop list as the round starts; the reads inside the loop see the job's
            // current list.
            walked.Stops = job.RoundStopsForTest;
            var checkedSpots = new List<Vector3>();
            float t = 0f;
            // Polls every 0.25 s of game time for at most 420 s. It stops early when the guard is
            // destroyed or the round ends. each() gets the time before the wait, so its first call
            // gets 0.
            while (t < 420f && g != null && job.OnRoundForTest)
            {
                var where = job.RoundSpotForTest;
                // A spot within 0.3 m (flat) of one already seen counts as the same, so a guard
                // lingering at a spot is checked once.
                if (where != null && !checkedSpots.Any(s => Utils.DistanceXZ(s, where.Value) < 0.3f))
                {
                    checkedSpots.Add(where.Value);
                    walked.Spots++;
                    var stops = job.RoundStopsForTest;
                    int at = job.RoundIndexForTest;
                    // The stop is looked up by the current round index; an index out of range
                    // gives no hut.
                    var stop = at >= 0 && at < stops.Count ? ColonyBuilding.FindById(stops[at]) : null;
                    // A spot counts as outside when the stop's hut is not found or has no room
                    // footprint; otherwise it counts as outside only when the footprint does not
                    // contain it.
                    var outside = stop == null || stop.GetComponent<ConstructionModule>()?.RoomFootprint == null || !stop.GetComponent<ConstructionModule>().RoomFootprint.Contains(CoreVectors.V(where.Value));
                    var open = !UnderARoof(where.Value);
                    // Compares the colony whose area holds the spot with the guard's own colony.
                    var inColony = ColonyAreas.ColonyAt(where.Value) == g.ColonyId;
                    if (outside) walked.SpotsOutside++;
                    if (open) walked.SpotsOpen++;
                    if (inColony) walked.SpotsInside++;
                    if (!outside || !open || !inColony)
                    {
                        // Each failure appends one entry such as " <type id> (12.0, -4.5): under a
                        // roof", naming every test the spot missed.
                        walked.Bad += string.Format(Inv, " {0} ({1:0.0}, {2:0.0}):{3}{4}{5}", stop != null ? stop.TypeId : "?", where.Value.x, where.Value.z,
                            outside ? "" : " in its walls", open ? "" : " under a roof", inColony ? "" : " outside the colony");
                    }
                }
                // The monster step hooks in here to act while the round is under way.
                if (each != null) each(t);
                yield return new WaitForSeconds(0.25f);
                t += 0.25f;
            }
            // Ended is true only when the guard still exists and the round is off; the 420 s
            // timeout leaves it false.
            walked.Ended = g != null && !job.OnRoundForTest;
            walked.Arrivals = job.RoundArrivalsForTest;
            // Waits up to 60 s, in 0.5 s steps, for the guard to be off the round and within 3 m
            // (flat) of the post. Passing waitBack false skips this wait.
            for (float back = 0f; waitBack && g != null && back < 60f && !walked.BackAtPost; back += 0.5f)
            {
                walked.BackAtPost = Utils.DistanceXZ(g.transform.position, job.PostSpot) <= 3f && !job.OnRoundForTest;
                // Once the guard is back, the loop exits without waiting again.
                if (!walked.BackAtPost) yield return new WaitForSeconds(0.5f);
            }
        }

        private static string Walk(Walked w)
        {
            // Same format as the walked list in Describe.
            return string.Join(", ", w.Arrivals.Select(a => float.IsNaN(a) ? "skip" : a.ToString("0.0", Inv)).ToArray());
        }

        // The stops, less a last one at the camp when the camp is off the outline, are distinct huts of the outline, each the next one along it, all one way round.
        // why says which check fails.
        private static bool InOrder(List<string> stops, List<string> outline, string camp, out string why)
        {
            // Rules are checked in order, and the first that fails sets why; an empty why means
            // the stops passed.
            why = "";
            // A final stop at the camp is dropped when the camp is not on the outline. A camp that
            // is on the outline stays and must fit the order like any hut.
            var walked = stops.Count > 0 && stops[stops.Count - 1] == camp && !outline.Contains(camp) ? stops.Take(stops.Count - 1).ToList() : stops;
            if (walked.Count < 2) { why = "fewer than two huts"; return false; }
            if (walked.Any(s => !outline.Contains(s))) { why = "a stop off the outline"; return false; }
            if (walked.Distinct().Count() != walked.Count) { why = "a hut twice"; return false; }
            int count = outline.Count;
            int direction = 0;
            for (int i = 1; i < walked.Count; i++)
            {
                // C# keeps the sign of %, so count is added back before the second %. With 5 huts,
                // going from index 4 to index 0 gives ((0-4)%5+5)%5 = 1, one step forward; going
                // from 0 to 4 gives 4, which is count-1, one step back.
                int delta = ((outline.IndexOf(walked[i]) - outline.IndexOf(walked[i - 1])) % count + count) % count;
                // Any other distance, including the same index, gives 0 and fails. With a two-hut
                // outline, 1 equals count-1, so every step reads as forward.
                int step = delta == 1 ? 1 : delta == count - 1 ? -1 : 0;
                // The first step sets the direction; every later step must keep it, so a round
                // cannot turn back partway.
                if (step == 0 || (direction != 0 && step != direction)) { why = $"{HutName(walked[i - 1])} to {HutName(walked[i])} isn't the next one round"; return false; }
                direction = step;
            }
            return true;
        }

        private static IEnumerator WaitBegins(GuardJob job, float seconds, Action<bool> done)
        {
            // Polls every 0.25 s until the round begins or the time runs out.
            for (float t = 0f; t < seconds && !job.OnRoundForTest; t += 0.25f) yield return new WaitForSeconds(0.25f);
            // The result comes back through the callback, because a coroutine cannot return a
            // value; callers set a local and read it after the yield.
            done(job.OnRoundForTest);
        }

        // Stands the player 8 m outward of a guard on watch at the nearest tower; with 'pause', once that guard's next round is at its first pause,
        // outward from the colony's hall.
        private static IEnumerator Picture(Player player, bool pause)
        {
            string what = pause ? "pause" : "post";
            // Picks the nearest valid watchtower by 3D distance. With none, tower stays null and
            // the guard list below is empty.
            var tower = ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == "watchtower")
                .OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).FirstOrDefault();
            // Only guards of that tower who are on watch and not on a round can be shown.
            var guards = Guards().Where(h => tower != null && h.Value.TowerForTest == tower && !h.Value.OnRoundForTest && h.Value.OnWatchForTest).ToList();
            if (guards.Count == 0)
            {
                Log.Event("vc_guardrounds: " + what + ": no guard on watch at a tower");
                yield break;
            }
            var g = guards[0].Key;
            var job = guards[0].Value;
            var from = tower.transform.position;
            if (pause)
            {
                // The tower's other guards are kept off rounds for 300 s, so the chosen guard is
                // the one who goes out.
                foreach (var other in Guards().Where(o => o.Value.TowerForTest == tower && o.Key != g)) other.Value.NoRoundsForTest(300f);
                job.PatrolNowForTest();
                float t = 0f;
                // Waits up to 180 s of game time for the guard to reach a pause.
                while (t < 180f && !job.PausingForTest) { yield return new WaitForSeconds(0.25f); t += 0.25f; }
                if (!job.PausingForTest)
                {
                    Log.Event("vc_guardrounds: pause: no pause of " + g.CitizenName + "'s seen in 180 s");
                    yield break;
                }
                // At a pause, "outward" is measured from the colony's hall; when there is no hall
                // position, the tower is used.
                from = ColonyAreas.HallPosition(g.ColonyId) ?? from;
            }
            Vector3 outward = g.transform.position - from;
            outward.y = 0f;
            // If the guard stands within 0.1 m (flat) of the reference point, the direction falls
            // back to world forward rather than normalising a near-zero vector.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            Vector3 at = g.transform.position + outward * 8f;
            // The player is set half a metre above the ground at the target.
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
            bool taken = false;
            for (int tries = 0; tries < 20 && !taken; tries++)
            {
                // A refused teleport is retried every 0.5 s of real time, up to 20 times. Facing
                // -outward turns the player back toward the guard.
                taken = player.TeleportTo(at, Quaternion.LookRotation(-outward), false);
                if (!taken) yield return new WaitForSecondsRealtime(0.5f);
            }
            float wt = 0f;
            // Waits up to 20 s of real time for a taken teleport to finish before logging.
            while (taken && player.IsTeleporting() && wt < 20f) { yield return new WaitForSecondsRealtime(0.25f); wt += 0.25f; }
            Log.Event("vc_guardrounds: " + what + ": the player 8 m from " + g.CitizenName + (pause ? " at their pause" : " on watch") + (taken ? "" : " (the move wasn't taken)"));
        }

        /// <summary>
        /// Runs inner to its end and then calls done. Test starts this as its own coroutine, so it
        /// can poll other state while Follow runs.
        /// </summary>
        private static IEnumerator Run(IEnumerator inner, Action done)
        {
            yield return inner;
            done();
        }

        private static IEnumerator Test(Player player)
        {
            // Counters are reset before any early exit, so even a failed start reports a correct
            // tally.
            s_pass = s_fail = 0;
            s_mostOut = 0;
            s_fewestNear = int.MaxValue;
            s_looks = 0;
            Log.Event("vc_guardrounds: starting");
            // The test works on the watchtower nearest the player, by 3D distance.
            var tower = ColonyBuilding.All.Where(x => x != null && x.IsValid && x.TypeId == "watchtower")
                .OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
            var watch = tower != null ? tower.GetComponent<WatchtowerModule>() : null;
            var hall = tower != null ? ColonyBuilding.FindTownHall(tower.ColonyId) : null;
            var hallModule = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Every step needs the tower's module and its colony's Town Hall with its module; a
            // missing one ends the test with one failure.
            if (tower == null || watch == null || hall == null || hallModule == null)
            {
                Check($"a tower with its colony's Town Hall near (tower {tower != null}, hall {hall != null})", false);
                Done();
                yield break;
            }
            // The tower's pair: its two armed guards.
            var guards = new List<KeyValuePair<Citizen, GuardJob>>();
            // Polls every second, for up to 240 s, until two armed guards belong to the tower. The
            // name sort in Guards decides which of them is g and which is b.
            for (float waitG = 0f; waitG < 240f && guards.Count < 2; waitG += 1f)
            {
                guards = Guards().Where(x => x.Value.TowerForTest == tower && x.Value.Armed).ToList();
                if (guards.Count < 2) yield return new WaitForSeconds(1f);
            }
            if (guards.Count < 2)
            {
                Check($"two armed guards at the tower ({guards.Count})", false);
                Done();
                yield break;
            }
            var g = guards[0].Key;
            var job = guards[0].Value;
            var b = guards[1].Key;
            var job2 = guards[1].Value;

            // The orders go to Hold post for 3 s and back to Patrol. Then up to 60 s are allowed
            // for both guards to be off any round and within 3 m of their posts, so the steps
            // start from guards at home.
            watch.RequestSetOrders(GuardOrders.HoldPost);
            yield return new WaitForSeconds(3f);
            watch.RequestSetOrders(GuardOrders.Patrol);
            for (float wt = 0f; wt < 60f && guards.Any(x => x.Value.OnRoundForTest || Utils.DistanceXZ(x.Key.transform.position, x.Value.PostSpot) > 3f); wt += 1f)
                yield return new WaitForSeconds(1f);

            // The outline of the first guard's rounds.
            var outline = job.OutlineForTest().Select(h => h.Id).ToList();
            Log.Event("vc_guardrounds: the outline: " + string.Join(", ", outline.Select(HutName).ToArray()) + "; " + g.CitizenName + " and " + b.CitizenName + " at the tower");

            // 2. The first guard's round, once due: huts of the outline in order. The second guard's round is planned to the outline's farthest hut from
            // the tower and the one after it.
            s_sampling = true;
            Plugin.Instance.StartCoroutine(Sample(guards));
            // Sampling runs from here to just before the pair check. It covers the first guard's
            // round, the second guard's fight round and the skip round.
            bool began = false;
            job.PatrolNowForTest();
            yield return WaitBegins(job, 15f, r => began = r);
            // These first-round stops are compared later with the next round's order in step 5.
            var rounds = job.RoundStopsForTest;
            var towerAt0 = tower.transform.position;
            // firstStop is the outline hut farthest (flat) from the tower. next is the hut after
            // it in the outline, wrapping from the last hut to the first.
            var firstStop = outline.OrderByDescending(id => Utils.DistanceXZ(ColonyBuilding.FindById(id).transform.position, towerAt0)).First();
            var next = outline[(outline.IndexOf(firstStop) + 1) % outline.Count];
            // The second guard is given its planned round and sent while the first guard is still
            // out; the pair check later expects the two never to be out together.
            job2.PlanRoundForTest(new[] { firstStop, next });
            job2.PatrolNowForTest();
            Check($"a round begins once due, with 3 or more stops ({g.CitizenName}: began {began}, {rounds.Count} stops: {string.Join(", ", rounds.Select(HutName).ToArray())}; the outline has {outline.Count})",
                began && rounds.Count >= 3);
            // InOrder runs twice: once for the reason shown in the message, once for the verdict.
            Check("its stops are huts of the outline, in order round the middle (" + (InOrder(rounds, outline, hall.Id, out var why) ? "yes" : why) + ")",
                InOrder(rounds, outline, hall.Id, out _));

            // Walk it, and take the spots on the way: each outside the hut's own walls, open to the sky, and in the colony.
            var walked1 = new Walked();
            // If the round never began, Follow is skipped and walked1 stays empty, so this check
            // fails.
            if (began) yield return Follow(g, job, walked1);
            // Needs exactly one arrival per stop, each either a skip (NaN) or a value of at most
            // 4.
            bool answered = walked1.Arrivals.Count == walked1.Stops.Count && walked1.Arrivals.All(d => float.IsNaN(d) || d <= 4f);
            Check("the guard reaches each stop's spot or skips it, each spot outside the hut's walls, open to the sky, in the colony, and ends back at the post " +
                $"(walked [{Walk(walked1)}] of {walked1.Stops.Count}; spots {walked1.Spots}: outside {walked1.SpotsOutside}, open {walked1.SpotsOpen}, in the colony {walked1.SpotsInside}{walked1.Bad}; " +
                $"ended {walked1.Ended}, back {walked1.BackAtPost})",
                began && walked1.Stops.Count >= 2 && answered && walked1.Spots > 0 && walked1.SpotsOutside == walked1.Spots && walked1.SpotsOpen == walked1.Spots &&
                walked1.SpotsInside == walked1.Spots && walked1.Ended && walked1.BackAtPost);

            // 3. The second guard's planned round begins.
            bool bBegan = job2.OnRoundForTest;
            // The planned round gets 30 s to begin on its own, then a direct push and 15 s more.
            if (!bBegan)
            {
                yield return WaitBegins(job2, 30f, r => bBegan = r);
            }
            if (!bBegan) // not yet due: send them
            {
                job2.PatrolNowForTest();
                yield return WaitBegins(job2, 15f, r => bBegan = r);
            }
            // The first guard is made due again; step 4 then checks that they stay at the post
            // while the second guard is out.
            job.PatrolNowForTest();

            // 4. A Greyling past the second guard's first stop: they take it with the leash on that stop, fight it and go on; the first guard stays at the post.
            float monsterFromTower = 0f, monsterFromStop = 0f;
            Vector3 stopAtSpawn = Vector3.zero, leash = Vector3.zero;
            // watch_ is the tower's reach for its level; beyond is the configured chase distance
            // past a patrol, which is used in step 7.
            float watch_ = GuardLevels.Radius(tower.Level);
            float beyond = ColonyConfig.ChaseBeyondPatrol.Value;
            Character greyling = null;
            int aboutTo = 0;
            // took means the second guard targeted the Greyling, and armed means the leash centre
            // was then within 0.5 m of the stop. wasOff means they were still on the round for
            // stop aboutTo after the kill, and backLater means that stop's arrival was not a skip.
            // tookOn and grewOff watch the first guard. aboutTo stays 0, the first stop.
            bool took = false, tookOn = false, armed = false, wasOff = false, spawned = false, grewOff = false, backLater = false;
            float endedAt = 0f;
            var walked2 = new Walked();
            if (bBegan)
            {
                var rt = Follow(b, job2, walked2, each: elapsed =>
                {
                    // The Greyling is placed only once, while the guard walks to the first stop
                    // (index 0) and a spot for it is known.
                    if (spawned || job2.RoundIndexForTest != 0 || job2.RoundSpotForTest == null) return;
                    var at = job2.RoundSpotForTest.Value;
                    var fromTower = tower.transform.position;
                    var outward = at - fromTower;
                    outward.y = 0f;
                    outward = outward.normalized;
                    // Far enough out that the Greyling is 30 m and more past the tower's watch.
                    float dist = Mathf.Max(6f, watch_ + 30f + 3f - Utils.DistanceXZ(at, fromTower));
                    var spot = at + outward * dist;
                    var gr2 = DevHelpers.Spawn("Greyling", spot);
                    greyling = gr2 != null ? gr2.GetComponent<Character>() : null;
                    stopAtSpawn = at;
                    monsterFromTower = Utils.DistanceXZ(spot, fromTower);
                    monsterFromStop = Utils.DistanceXZ(spot, at);
                    spawned = true;
                    Log.Event(string.Format(Inv, "vc_guardrounds: a Greyling {0:0} m from the tower, {1:0} m past stop 1, {2} {3:0} m from that stop",
                        monsterFromTower, monsterFromStop, b.CitizenName, Utils.DistanceXZ(b.transform.position, at)));
                }, waitBack: false);
                bool walkDone = false;
                Plugin.Instance.StartCoroutine(Run(rt, () => walkDone = true));
                for (float t = 0f; !walkDone && t < 480f; t += 0.25f)
                {
                    if (spawned && greyling != null && !greyling.IsDead() && job2.Target == greyling)
                    {
                        // The leash is read only the first time the guard is seen targeting the
                        // Greyling.
                        if (!took) // the leash is on the stop they were walking to, not the tower
                        {
                            leash = job2.LeashCentreForTest;
                            armed = Utils.DistanceXZ(leash, stopAtSpawn) <= 0.5f;
                        }
                        took = true;
                    }
                    if (spawned && greyling != null && job.Target == greyling) tookOn = true;
                    if (spawned && Utils.DistanceXZ(g.transform.position, job.PostSpot) > 5f) grewOff = true;
                    // endedAt records the poll time at which the Greyling was first seen dead or
                    // gone; 0 means not yet.
                    if (spawned && took && (greyling == null || greyling.IsDead()) && endedAt == 0f)
                    {
                        endedAt = t;
                        wasOff = job2.OnRoundForTest && job2.RoundIndexForTest == aboutTo;
                    }
                    // backLater is set once the arrivals list has an entry for stop aboutTo; a NaN
                    // there means that stop was skipped.
                    if (spawned && took && endedAt > 0f && !backLater && job2.RoundArrivalsForTest.Count > aboutTo)
                    {
                        backLater = !float.IsNaN(job2.RoundArrivalsForTest[aboutTo]);
                    }
                    yield return new WaitForSeconds(0.25f);
                }
                // A Greyling still alive after the round is removed, so it cannot affect later
                // steps.
                if (greyling != null && !greyling.IsDead()) ZNetScene.instance.Destroy(greyling.gameObject);
            }
            var end = job2.LastRoundEndForTest;
            // To pass, the Greyling must be more than watch+30 m from the tower but less than the
            // watch distance past the stop. The round must also end as Done, with the first guard
            // never targeting it or going more than 5 m from the post.
            Check("the watch walks with the guard: a Greyling " + $"{monsterFromTower:0} m from the tower (past its watch of {watch_:0} m and 30 m more), {monsterFromStop:0} m past the stop being walked to, is " +
                "taken with the leash on that stop, and fought; they go on to that stop and round to the end, and the guard at home never takes it and stays at the post " +
                $"({b.CitizenName}: their round began {bBegan}, the Greyling put {spawned}, fought {took}, leash on the stop {armed} ({leash.x:0.0}, {leash.z:0.0}), dead {greyling == null || greyling.IsDead()}, " +
                $"after it still on the round for that stop {wasOff}, reached it {backLater}; walked [{Walk(walked2)}] of {walked2.Stops.Count}; ended: {GuardRounds.Why(end)}; {g.CitizenName}: took it {tookOn}, left the post {grewOff})",
                bBegan && spawned && monsterFromTower > watch_ + 30f && monsterFromStop < watch_ && took && armed && wasOff && backLater &&
                walked2.Ended && end == RoundEnd.Done && !tookOn && !grewOff);

            // 5. The first guard's next round goes in another order than their first.
            bool a2 = job.OnRoundForTest;
            // The next round gets 45 s to come due on its own, then a direct push and 15 s more.
            if (!a2)
            {
                yield return WaitBegins(job, 45f, r => a2 = r);
            }
            if (!a2)
            {
                job.PatrolNowForTest();
                yield return WaitBegins(job, 15f, r => a2 = r);
            }
            // The new stops must differ from the first round's list as a sequence; the same huts
            // in another order pass.
            var second = job.RoundStopsForTest;
            Check("the second round's order differs from the first (" + g.CitizenName + ": [" + string.Join(", ", rounds.Select(HutName).ToArray()) + "] then [" + string.Join(", ", second.Select(HutName).ToArray()) + "])",
                a2 && rounds.Count >= 2 && second.Count >= 2 && !rounds.SequenceEqual(second));

            // 6. A hut whose spots always fail is skipped, and the round goes on past it.
            int blockedAt = -1;
            // Picks the first stop after the one being walked to that is on the outline. The last
            // index is never picked, so a stop always follows it. For stops [A, B, C, camp] at
            // index 0, B is picked if it is on the outline.
            for (int i = job.RoundIndexForTest + 1; i < second.Count - 1; i++)
            {
                if (outline.Contains(second[i])) { blockedAt = i; break; }
            }
            // The block lasts the whole round and is cleared right after Follow returns.
            if (blockedAt >= 0) GuardJob.BlockedForTest.Add(second[blockedAt]);
            int skipsBefore = job.SkipsForTest;
            var walked3 = new Walked();
            if (a2) yield return Follow(g, job, walked3);
            GuardJob.BlockedForTest.Clear();
            // The skip counts only when that stop's arrival is NaN and the job's skip count rose
            // during the round.
            bool skipped = blockedAt >= 0 && walked3.Arrivals.Count > blockedAt && float.IsNaN(walked3.Arrivals[blockedAt]) && job.SkipsForTest > skipsBefore;
            // Going on means the stop after the blocked one has a real arrival.
            bool onPast = blockedAt >= 0 && walked3.Arrivals.Count > blockedAt + 1 && !float.IsNaN(walked3.Arrivals[blockedAt + 1]);
            Check("a hut whose spots fail is skipped, and the round goes on (" + g.CitizenName + ": " +
                (blockedAt < 0 ? "no hut to block" : HutName(second[blockedAt]) + ", stop " + (blockedAt + 1)) +
                $"; walked [{Walk(walked3)}]; skipped {skipped}, on after it {onPast})", skipped && onPast);
            // Waits up to 60 s for both guards to be in, and the first one back within 3 m of the
            // post.
            for (float wt = 0f; wt < 60f && (job.OutForTest || job2.OutForTest || Utils.DistanceXZ(g.transform.position, job.PostSpot) > 3f); wt += 1f) yield return new WaitForSeconds(1f);

            // 7. A monster by the far stop of the second guard's round is taken only once the guard is near enough to keep it.
            job2.PlanRoundForTest(new[] { firstStop });
            // A one-stop round to the farthest hut makes the second guard walk the longest way
            // out.
            job2.PatrolNowForTest();
            bool bFar = false;
            yield return WaitBegins(job2, 15f, r => bFar = r);
            // The spot can appear a little after the round begins, so up to 5 s are allowed, in
            // 0.1 s steps.
            for (float wt = 0f; bFar && wt < 5f && job2.RoundSpotForTest == null; wt += 0.1f) yield return new WaitForSeconds(0.1f);
            Character fpair = null;
            bool fpairTook = false, fpairWalk = false;
            float farFrom = 0f;
            // The let-go count is read before the monster is placed; the difference afterwards
            // counts only this step's let-gos.
            int pair = job2.LetGoesForTest;
            if (job2.RoundSpotForTest != null)
            {
                var at = job2.RoundSpotForTest.Value;
                var fromTower = tower.transform.position;
                var outward = at - fromTower;
                outward.y = 0f;
                // The Greyling is placed 6 m past the stop, on the side away from the tower.
                var spawnedGreyling = DevHelpers.Spawn("Greyling", at + outward.normalized * 6f);
                fpair = spawnedGreyling != null ? spawnedGreyling.GetComponent<Character>() : null;
                // The check needs this distance above watch+beyond+3, so the guard starts out of
                // reach of the monster.
                farFrom = Utils.DistanceXZ(b.transform.position, at);
                for (float jt = 0f; jt < 90f && fpair != null && !fpair.IsDead() && job2.OnRoundForTest; jt += 0.25f)
                {
                    if (job2.Target == fpair)
                    {
                        fpairWalk = true;
                        // A take while the guard is more than watch+beyond+0.5 m from the stop
                        // counts as taken too early.
                        if (Utils.DistanceXZ(b.transform.position, at) > watch_ + beyond + 0.5f) fpairTook = true;
                    }
                    yield return new WaitForSeconds(0.25f);
                }
            }
            int perLetGoes = job2.LetGoesForTest - pair;
            if (fpair != null && !fpair.IsDead()) ZNetScene.instance.Destroy(fpair.gameObject);
            Check("a monster by a distant stop is taken only once it can be kept: no take-and-drop (" + b.CitizenName + " " +
                $"{farFrom:0} m from the stop when it was put, the watch and chase {watch_ + beyond:0} m; " +
                $"let go {perLetGoes} times, taken while too far {fpairTook}, taken in the end {fpairWalk})",
                farFrom > watch_ + beyond + 3f && perLetGoes == 0 && !fpairTook && fpairWalk);

            // The sampler is stopped before its verdict. More than 100 looks at 0.5 s each means
            // over 50 s of rounds were watched.
            s_sampling = false;
            Check($"never both of the tower's guards away from their post at once: one within 5 m of it at every look (fewest near it {s_fewestNear} and at most {s_mostOut} on a round in {s_looks} looks over three rounds)",
                s_looks > 100 && s_fewestNear >= 1 && s_mostOut <= 1);
            // The second guard is kept off rounds for 300 s, so the alarm and pause steps involve
            // only the first guard.
            job2.NoRoundsForTest(300f);
            for (float wt = 0f; wt < 60f && (job.OutForTest || job2.OutForTest); wt += 1f) yield return new WaitForSeconds(1f);

            // 8. An alarm sounded mid-round takes the guard off it, toward their alarm spot.
            job.PlanRoundForTest(new[] { firstStop });
            // A one-stop round to the farthest hut gives a long leg to sound the alarm on.
            job.PatrolNowForTest();
            bool a3 = false;
            yield return WaitBegins(job, 15f, r => a3 = r);
            bool midRound = false;
            // Mid-round means at least 10 m (flat) from the current stop spot; up to 120 s are
            // allowed to get there.
            for (float pt = 0f; a3 && pt < 120f && job.OnRoundForTest && !midRound; pt += 0.25f)
            {
                midRound = job.RoundSpotForTest != null && Utils.DistanceXZ(g.transform.position, job.RoundSpotForTest.Value) >= 10f; // a few seconds into a leg
                if (!midRound) yield return new WaitForSeconds(0.25f);
            }
            var towerSpot = tower.transform.position;
            var hallSpot = hall.transform.position;
            var outward2dx = towerSpot - hallSpot;
            outward2dx.y = 0f;
            // The alarm is placed 15 m from the hall toward the tower, at ground height.
            var alarmAt = hallSpot + outward2dx.normalized * 15f;
            alarmAt.y = ZoneSystem.instance.GetGroundHeight(alarmAt);
            bool gone = false, atSpot = false;
            float observed = -1f, arrivedAt = -1f, bestAfterArrived = -1f;
            if (midRound)
            {
                hallModule.RequestAlarm(true, alarmAt);
                // Polls in 0.25 s steps for 3 s. observed is the time after the alarm at which the
                // guard was first seen off the round. arrivedAt is their distance from PostSpot at
                // that moment.
                for (float at_ = 0f; at_ <= 3.0f; at_ += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    if (!gone && !job.OnRoundForTest)
                    {
                        gone = true;
                        observed = at_ + 0.25f;
                        arrivedAt = Utils.DistanceXZ(g.transform.position, job.PostSpot);
                    }
                }
                bestAfterArrived = Utils.DistanceXZ(g.transform.position, job.PostSpot);
                // Then up to 15 s more are given for the guard to get 5 m closer to PostSpot than
                // at arrivedAt.
                for (float wt = 0f; gone && wt < 15f && arrivedAt - bestAfterArrived < 5f; wt += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    bestAfterArrived = Mathf.Min(bestAfterArrived, Utils.DistanceXZ(g.transform.position, job.PostSpot));
                }
                // Passing needs the guard 5 m closer and PostSpot within 15 m of the alarm point;
                // 30 m then 24 m gives 6 and passes.
                atSpot = arrivedAt - bestAfterArrived >= 5f && Utils.DistanceXZ(job.PostSpot, alarmAt) <= 15f;
                hallModule.RequestAlarm(false, alarmAt);
            }
            Check("the alarm sounded mid-round: within 3 s the guard is off the round and walking to their alarm spot (" + g.CitizenName + ": on a leg " + midRound +
                "; off the round " + gone + (observed >= 0f ? string.Format(Inv, " in {0:0.00} s", observed) : "") + $"; from their spot {arrivedAt:0.0} m then {bestAfterArrived:0.0} m)",
                midRound && gone && atSpot);
            // Waits up to 10 s for the alarm to go off, 3 s more, then up to 60 s for the guards
            // to be back home.
            for (float wt = 0f; wt < 10f && hallModule.AlarmOn; wt += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);
            for (float wt = 0f; wt < 60f && (job.OutForTest || job2.OutForTest || Utils.DistanceXZ(g.transform.position, job.PostSpot) > 3f); wt += 1f) yield return new WaitForSeconds(1f);

            // 9. A Resume during a pause leaves it alone; Hold post mid-round ends the round, and under Hold post no round begins.
            var toFirstPause = outline.OrderBy(id => Utils.DistanceXZ(ColonyBuilding.FindById(id).transform.position, job.PostSpot)).First();
            // The first stop is the outline hut nearest the post and the second is the farthest
            // one. ForcePauseNextForTest forces a pause at the next stop.
            job.PlanRoundForTest(new[] { toFirstPause, firstStop });
            job.ForcePauseNextForTest = true;
            job.PatrolNowForTest();
            bool toTheFirst = false;
            yield return WaitBegins(job, 15f, r => toTheFirst = r);
            // Waits up to 60 s for the guard to be pausing.
            for (float wt = 0f; wt < 60f && toTheFirst && job.OnRoundForTest && !job.PausingForTest; wt += 0.25f) yield return new WaitForSeconds(0.25f);
            bool pausing = job.PausingForTest;
            int arrivalsAtPause = job.RoundArrivalsForTest.Count;
            // The pause time left is read before Resume; after one second it should have dropped
            // by about one.
            float leftWhilePausing = job.PauseLeftForTest;
            float leftAfter = -1f;
            if (pausing)
            {
                // With 8.0 s left before and 7.0 s after, 8.0-7.0-1 = 0, which is within 0.6 and
                // passes. A restarted or ended pause misses that, and a second arrival would
                // lengthen the arrivals list.
                job.Resume();
                yield return new WaitForSeconds(1f);
                leftAfter = job.PauseLeftForTest;
            }
            Check("a Resume during a pause leaves the pause alone, with no second arrival (" + g.CitizenName + ": pausing " + pausing + $", {leftWhilePausing:0.0} s left then {leftAfter:0.0} s after a second, " +
                $"arrivals {arrivalsAtPause} then {job.RoundArrivalsForTest.Count}, still pausing {job.PausingForTest})",
                pausing && job.PausingForTest && job.RoundArrivalsForTest.Count == arrivalsAtPause && Mathf.Abs(leftWhilePausing - leftAfter - 1f) < 0.6f);
            bool toTheSecond = false;
            // Waits for the leg to the second stop (index 1), at least 10 m short of its spot, so
            // Hold post lands mid-leg.
            for (float wt = 0f; wt < 60f && toTheFirst && job.OnRoundForTest && !toTheSecond; wt += 0.25f)
            {
                toTheSecond = job.RoundIndexForTest == 1 && job.RoundSpotForTest != null &&
                    Utils.DistanceXZ(g.transform.position, job.RoundSpotForTest.Value) >= 10f;
                if (!toTheSecond) yield return new WaitForSeconds(0.25f);
            }
            bool wasOn = false;
            float cutAfter = -1f;
            if (toTheSecond)
            {
                // After Hold post, polls every 0.25 s for up to 2 s; cutAfter records when the
                // round was first seen off.
                watch.RequestSetOrders(GuardOrders.HoldPost);
                for (float wt = 0f; wt <= 2f && !wasOn; wt += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                    wasOn = !job.OnRoundForTest;
                    if (wasOn) cutAfter = wt + 0.25f;
                }
            }
            Check("Hold post mid-round ends the round at once (" + g.CitizenName + ": on a leg " + toTheSecond + "; off the round " + wasOn +
                (cutAfter >= 0f ? string.Format(Inv, " in {0:0.00} s", cutAfter) : "") + $"; ended: {GuardRounds.Why(job.LastRoundEndForTest)})", toTheSecond && wasOn && job.LastRoundEndForTest == RoundEnd.HoldPost);
            // Hold post is set again, so the last check runs under it even if the mid-round step
            // never reached a leg.
            watch.RequestSetOrders(GuardOrders.HoldPost);
            yield return new WaitForSeconds(3f);
            // RoundsForTest is a static count of rounds begun; comparing it before and after
            // catches a round that begins and ends between polls.
            int started = GuardJob.RoundsForTest;
            job.PatrolNowForTest();
            job2.PatrolNowForTest();
            bool heldOff = false;
            // Any poll in the 30 s with either guard on a round marks heldOff.
            for (float wt = 0f; wt < 30f; wt += 0.5f)
            {
                heldOff |= job.OnRoundForTest || job2.OnRoundForTest;
                yield return new WaitForSeconds(0.5f);
            }
            // Orders go back to Patrol before the verdict, so the tower is not left on Hold post.
            watch.RequestSetOrders(GuardOrders.Patrol);
            Check($"Hold post: no round in 30 s after one is due ({GuardJob.RoundsForTest - started} begun, out {heldOff})",
                GuardJob.RoundsForTest == started && !heldOff);

            // Done clears the block list and the sampling flag and prints the totals.
            Done();
        }
    }
}
