/*
 * Runs a console-triggered trial as a Unity coroutine that builds a colony, a Watchtower and its
 * armed guard in front of the player, then scores the guard's choice of targets in four numbered
 * checks. The command checks the world and starts the coroutine. The coroutine waits on each stage
 * in half-second polls, each with a timeout, and stops early with a failed check when a stage it
 * depends on never arrives. The finally block restores the config and removes new citizens,
 * spawned objects and placed buildings, whether the run ends, breaks early or throws.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // Sets up one trial (vc_guardgiveup): a founded colony, a Town Hall and a Watchtower with
    // its armed guard, and, a few metres out, a Greyling enclosed by two rings of woodwalls in
    // the guard's watch. The guard must first go for the penned Greyling; after holding it a
    // while a free Greyling appears behind the post and the guard must turn to it; once nothing
    // nearer is left it goes back to the penned one, gives it up after the rule's time and is
    // back on its post within seconds. Test worlds only; removes everything it made.
    internal sealed class GuardGiveUpCommand : ConsoleCommand
    {
        public override string Name => "vc_guardgiveup";
        public override string Help => "VikingColonies (test worlds): a Town Hall, a Watchtower and a Greyling penned in by walls in its watch; does the guard rank it last and give it up? Removes what it made.";
        public override bool IsCheat => true;

        /// <summary>
        /// Refuses to start without a local player, a network instance and a test world name. The
        /// trial itself runs later, across frames, on the plugin's coroutine runner, so Run returns
        /// at once.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardgiveup: test worlds only");
                return;
            }
            Plugin.Instance.StartCoroutine(GuardGiveUpTest.Run(player));
        }
    }

    /// <summary>
    /// Holds the give-up trial: one coroutine that drives the whole scenario and a Check helper
    /// that tallies and logs each numbered result.
    /// </summary>
    internal static class GuardGiveUpTest
    {
        private const float PenOut = 10f;      // how far out from the post the Greyling is penned
        private const float FreeOut = 6f;      // the free Greyling appears behind the post, inside its watch
        private const float StaleWait = 25f;   // how long the guard holds the penned one before a free one appears
        /// <summary>
        /// Also added to the rule's distance-based time to get the expected drop time, and sets the
        /// 80 s window (plus 20) for finding the penned target again.
        /// </summary>
        private const float HoldSeconds = 60f; // the give-up rule holds one chase this long before letting go
        private const float Slack = 20f;       // extra time allowed on each expectation
        /// <summary>
        /// Tallies for the current run, reset at its start and reported in the finally block.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static System.Collections.IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_guardgiveup: starting");

            // God mode keeps the player from dying while monsters are spawned nearby.
            bool godWas = player.InGodMode();
            bool dayWas = EnvMan.instance.m_debugTimeOfDay;
            float timeWas = EnvMan.instance.m_debugTime;
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;   // hold daytime through the test
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right = player.transform.right;
            // Zeroing y before normalizing keeps every placement level, even if the player is
            // looking up or down.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();

            // Snapshot of the citizen ids present before the test, so cleanup removes only
            // citizens that appeared during it.
            var before = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Citizen.All, c => c != null), c => c.Id));
            System.Collections.Generic.List<GameObject> spawned = new();
            System.Collections.Generic.List<ColonyBuilding> buildings = new();
            // The walk-in setting is saved here and restored in finally. It is switched off inside
            // the try, so no extra citizens join the roster mid-test.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                // The test ground must be empty, or a colony founded here would pull monsters in.
                DevHelpers.ClearMonsters(origin, 90f, true);

                // The Town Hall goes 8 m ahead of the player, facing the same way.
                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) buildings.Add(hall);
                DevHelpers.KeepNothing(hall);
                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float elapsed = 0f;
                // Waits up to Slack (20 s, 40 polls) for founding. A missing hall or a timeout
                // just falls through, and the later stages then find nothing to wait on.
                while (townHall != null && !townHall.Founded && elapsed < Slack)
                {
                    yield return new WaitForSeconds(0.5f);
                    elapsed += 0.5f;
                }
                DevHelpers.EndFirstDays(hall != null ? hall.ColonyId : "");

                // The Watchtower stands beyond the Town Hall, off to one side.
                ColonyBuilding tower = hall == null ? null : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName, hall.transform.position + forward * 16f + right * 18f, hall.transform.rotation, player.GetPlayerID());
                if (tower != null) buildings.Add(tower);

                ConstructionModule site = tower != null ? tower.GetComponent<ConstructionModule>() : null;
                elapsed = 0f;
                // Two bounded waits: up to 15 s for a construction order to exist, since FinishNow
                // is only called once one does, then up to 40 s for the building to report built.
                while (site != null && site.Order == null && elapsed < 15f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                if (site != null && site.Order != null) site.FinishNow();
                elapsed = 0f;
                while (site != null && !site.IsBuilt && elapsed < 40f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }

                // A weapon goes into the tower's chest, then the test waits for an armed guard.
                Citizen guard = null;
                GuardJob job = null;
                WorkerModule work = tower != null ? tower.GetComponent<WorkerModule>() : null;
                // The club goes in before the worker search, so the loop below can wait for
                // job.Armed to turn true.
                if (tower != null) tower.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
                elapsed = 0f;
                // Polls for up to 90 s. A loaded worker whose job is not yet armed is read again
                // the next round, so the loop only ends early with an armed GuardJob.
                while (work != null && job == null && elapsed < 90f)
                {
                    if (work.FindWorker(out Citizen found, out _) == WorkerModule.WorkerState.Loaded && found != null && found.Body != null)
                    {
                        guard = found;
                        job = found.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
                    }
                    if (job != null && !job.Armed) job = null;
                    // No wait once an armed job is found, so the loop exits on the same pass.
                    if (job == null) yield return new WaitForSeconds(0.5f);
                    elapsed += 0.5f;
                }
                // Without an armed guard nothing later can be measured, so the run ends with check
                // 1 failed while cleanup still runs in finally.
                if (guard == null || job == null)
                {
                    Check(1, "The Watchtower has an armed guard (" + (guard != null ? guard.CitizenName : "none") + ")", false);
                    yield break;
                }
                job.NoRoundsForTest(900f);   // park the post for the whole test
                elapsed = 0f;
                // Waits up to 40 s for the guard to be on watch, then 2 s more before its position
                // is read as the post.
                while (!job.OnWatchForTest && elapsed < 40f) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                yield return new WaitForSeconds(2f);

                Vector3 post = guard.Body.transform.position;
                Vector3 outward = post - tower.transform.position;
                outward.y = 0f;
                // Outward points from the tower's centre to the guard on the ground plane. If the
                // guard is within 0.5 m of the centre (squared length 0.25), the vector is too
                // short to trust, so the tower's forward is used instead.
                outward = outward.sqrMagnitude > 0.25f ? outward.normalized : tower.transform.forward;
                // Side lies on the ground, at right angles to outward, and gives the pen's left
                // and right walls.
                Vector3 side = Vector3.Cross(Vector3.up, outward);
                // Clears monsters round the tower before the pen goes up, so the only targets are
                // the Greylings spawned here.
                DevHelpers.ClearMonsters(tower.transform.position, HoldSeconds, true);

                // The pen: woodwalls on all four sides, a metre round the spot at PenOut, two
                // high, so the Greyling stays where it stands and the guard has no way near it.
                Vector3 pen = post + outward * PenOut;
                GameObject wall = ZNetScene.instance.GetPrefab("woodwall");
                foreach (Vector3 dir in new[] { outward, -outward, side, -side })
                {
                    // Two pieces per side, 1 m from the pen centre, stacked at 1 m and 3 m above
                    // the ground: eight in all, each tracked for cleanup.
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 at = pen + dir * 1f;
                        at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f + i * 2f;
                        spawned.Add(Object.Instantiate(wall, at, Quaternion.LookRotation(dir)));
                    }
                }
                // One second for the walls to exist before the Greyling is placed inside them.
                yield return new WaitForSeconds(1f);

                Vector3 spot = pen;
                // Spawned 0.2 m above the ground height at the pen centre.
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
                Character penned = DevHelpers.Spawn("Greyling", spot)?.GetComponent<Character>();
                // A failed spawn ends the run with check 1 failed.
                if (penned == null)
                {
                    Check(1, "A Greyling stands in the pen", false);
                    yield break;
                }
                spawned.Add(penned.gameObject);

                // Time.time of the first poll that sees the penned Greyling as the guard's target;
                // -1 means not yet.
                float chosenAt = -1f;
                elapsed = 0f;
                while (elapsed < Slack && chosenAt < 0f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (job.TargetForTest == penned) chosenAt = Time.time;
                    elapsed += 0.5f;
                }
                Check(1, "The guard goes for the penned Greyling (" + (chosenAt < 0f ? "not within " + Slack.ToString("0") + " s" : "chosen") + ")", chosenAt >= 0f);
                if (chosenAt < 0f) yield break;

                // Holding the chase a while, so the penned target is older than the fresh
                // intruder below.
                yield return new WaitForSeconds(StaleWait);
                // Read before the free Greyling appears. Check 2 needs the guard still on the
                // penned one at this point, or a later switch would not show it ranking last.
                bool stillPenned = job.TargetForTest == penned;
                // The free spot is 6 m from the post on the side away from the pen, while the
                // penned one is 10 m out the other way.
                Vector3 freeSpot = post - outward * FreeOut;
                freeSpot.y = ZoneSystem.instance.GetGroundHeight(freeSpot) + 0.2f;
                Character free = DevHelpers.Spawn("Greyling", freeSpot)?.GetComponent<Character>();
                if (free != null)
                {
                    spawned.Add(free.gameObject);
                    // Left with 5 health, so the guard can finish it quickly and clear the way for
                    // the later stages.
                    free.SetHealth(5f);
                }

                bool turnedToFree = false;
                float heldFor = 0f;
                elapsed = 0f;
                while (elapsed < 15f && !turnedToFree)
                {
                    yield return new WaitForSeconds(0.5f);
                    // Dead or gone: it counts as turned only if the guard had been on it.
                    if (free == null || free.IsDead()) { turnedToFree = heldFor > 0f; break; }
                    // The streak grows by 0.5 per poll on the free target and drops to zero
                    // whenever the target is anything else, so six polls in a row are needed.
                    heldFor = job.TargetForTest == free ? heldFor + 0.5f : 0f;
                    turnedToFree = heldFor >= 3f;   // three seconds on it in a row counts as turned
                    elapsed += 0.5f;
                }
                // Passes only if the guard was still on the penned Greyling when the free one
                // spawned, and then held the free one for 3 s in a row.
                Check(2, "Stale, the penned Greyling ranks last: the guard turns for a free one by the post within 15 s (" + (stillPenned ? "held the penned one" : "had already left it") + " " + StaleWait.ToString("0") + " s on, " + (turnedToFree ? "turned" : "kept the penned one") + ")", stillPenned && turnedToFree);

                // The free one out of the way, leaving only the penned one.
                elapsed = 0f;
                // Waits up to 30 s for the guard to kill it, then removes it if still alive, so
                // the penned Greyling is the only target left.
                while (elapsed < 30f && free != null && !free.IsDead()) { yield return new WaitForSeconds(0.5f); elapsed += 0.5f; }
                if (free != null && !free.IsDead()) Remove(free.gameObject);

                // Time.time when the guard takes up the penned Greyling again; -1 if not within 80
                // s.
                float again = -1f;
                elapsed = 0f;
                while (elapsed < HoldSeconds + 20f && again < 0f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (job.TargetForTest == penned) again = Time.time;
                    elapsed += 0.5f;
                }
                // The give-up window: the rule's distance-mapped patience on top of the hold.
                float giveUpAt = GuardRules.GiveUpAfter(Utils.DistanceXZ(guard.Body.transform.position, penned.transform.position)) + HoldSeconds;
                float droppedAfter = -1f;
                elapsed = 0f;
                // Skipped entirely if the guard never went back. Otherwise it polls each second,
                // for up to giveUpAt + 20 s, for the target to change; droppedAfter is the time
                // from retaking the target to losing it.
                while (again >= 0f && elapsed < giveUpAt + Slack && droppedAfter < 0f)
                {
                    yield return new WaitForSeconds(1f);
                    if (job.TargetForTest != penned) droppedAfter = Time.time - again;
                    // The cast truncates elapsed, which steps in whole seconds from 0, so a
                    // progress line is logged at 0, 10, 20 s and so on.
                    if ((int)elapsed % 10 == 0)
                        Log.Event("vc_guardgiveup: t=" + elapsed.ToString("0") + " target " + (job.TargetForTest == null ? "none" : job.TargetForTest == penned ? "the penned Greyling" : job.TargetForTest.m_name) + ", guard " + Utils.DistanceXZ(guard.Body.transform.position, post).ToString("0.0") + " m from the post");
                    elapsed += 1f;
                }
                // The drop may land up to fifteen seconds before the rule's time.
                bool foundThePenned = again >= 0f;
                // A drop never seen counts as held here, but check 3 also needs droppedAfter >= 0,
                // so it still fails. With giveUpAt at 90, a drop after 80 s passes and one after
                // 70 s fails.
                bool heldForAMinute = foundThePenned && (droppedAfter < 0f || droppedAfter >= giveUpAt - 15f);
                Check(3, "The guard gives the penned Greyling up after holding it a minute past the give-up time (" + (!foundThePenned ? "never went back to it within " + (HoldSeconds + 20f).ToString("0") + " s" : droppedAfter < 0f ? "still theirs after " + (giveUpAt + Slack).ToString("0") + " s" : "given up after " + droppedAfter.ToString("0") + " s, the rule's " + giveUpAt.ToString("0") + " s") + ")", foundThePenned && droppedAfter >= 0f && heldForAMinute);

                elapsed = 0f;
                bool backAtPost = false;
                // Runs only after a drop. It waits up to StaleWait (25 s) for the guard to be
                // within 4 m of the post on the ground plane and off the penned Greyling.
                while (droppedAfter >= 0f && elapsed < StaleWait && !backAtPost)
                {
                    yield return new WaitForSeconds(0.5f);
                    backAtPost = Utils.DistanceXZ(guard.Body.transform.position, post) < 4f && job.TargetForTest != penned;
                    elapsed += 0.5f;
                }
                Check(4, "Having given it up the guard is back at their post within " + StaleWait.ToString("0") + " s (" + (backAtPost ? "back" : "not back") + ")", backAtPost);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                if (!godWas && player != null) player.SetGodMode(false);
                EnvMan.instance.m_debugTimeOfDay = dayWas;
                EnvMan.instance.m_debugTime = timeWas;
                // ToList copies the matching citizens first, so Citizen.All is not walked while
                // removals change it.
                foreach (Citizen made in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Citizen.All, c => c != null && !before.Contains(c.Id))))
                    Remove(made.gameObject);
                // The null filter skips objects Unity has already destroyed, such as a Greyling
                // the guard killed.
                foreach (GameObject obj in System.Linq.Enumerable.Where(spawned, g => g != null)) Remove(obj);
                foreach (ColonyBuilding b in System.Linq.Enumerable.Where(buildings, b => b != null)) Remove(b.gameObject);
                Log.Event("vc_guardgiveup: done " + s_pass + " passed, " + s_fail + " failed");
            }
        }

        // Removal is shared with the other dev tools.
        private static void Remove(GameObject go) => TestKit.Remove(go);

        /// <summary>
        /// Counts the result and logs it as PASS or FAIL with its check number.
        /// </summary>
        private static void Check(int n, string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_guardgiveup: " + (ok ? "PASS" : "FAIL") + " " + n + ". " + what);
        }
    }
}
