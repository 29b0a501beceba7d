/*
 * Registers a cheat console command that, in a test world only, starts a coroutine. The coroutine
 * founds a Town Hall, finishes a Watchtower and waits for its guard to be hired and to hold a
 * club. It then sets five wall pieces across the line from her post to a Troll left with 5 health,
 * and checks once a second for up to 50 s whether she stands still, not attacking, beyond her
 * reach. Every wait is a bounded polling loop, so a missing step skips the loops after it instead
 * of hanging. The finally block restores the config, removes new citizens, spawned objects and
 * buildings, and logs the tally.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_guardstop: with a wall on the straight line from the post to a Troll, does the guard go round it and
    /// land her blows, or does she stop short of her weapon's reach in the XZ plane?
    /// </summary>
    internal sealed class GuardStopCommand : ConsoleCommand
    {
        public override string Name => "vc_guardstop";
        public override string Help =>
            "VikingColonies (test worlds): a Town Hall and a Watchtower here, a Troll behind a wall on the straight line from the post; does its guard reach it? Removes what it made.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Refuses unless there is a local player, a network instance and a world the
            // test-world list accepts.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_guardstop: test worlds only");
                return;
            }

            // Runs on the plugin's MonoBehaviour so the test's waits span frames; Run itself
            // returns at once.
            Plugin.Instance.StartCoroutine(GuardStopTest.Run(player));
        }
    }

    internal static class GuardStopTest
    {
        private const float MinReach = 1.5f;   // the weapon's reach the scenario measures against
        /// <summary>
        /// Upper bound of the watch loop in one-second steps, so at most 50 samples.
        /// </summary>
        private const float WatchSeconds = 50f;
        private const float WallOut = 2f;      // past the post, the guard's side
        private const float TrollOut = 6.5f;   // past the post, on the straight line from it

        // what a stopped guard is judged by: this many seconds short of the reach of her weapon, standing still
        // and not attacking
        private const int StallLimit = 20;

        /// <summary>
        /// Pass and fail counts are reset at the start of each run and reported in the finally
        /// block; being static, two runs at once would share them.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        public static IEnumerator Run(Player player)
        {
            s_pass = s_fail = 0;
            Log.Event("vc_guardstop: starting");

            // God mode keeps the player alive while the Troll is near.
            if (!player.InGodMode())
                player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 spawn = player.transform.position;
            Vector3 forward = player.transform.forward;
            Vector3 right   = player.transform.right;
            // Flattening then normalising makes forward and right horizontal unit vectors, so the
            // buildings are laid out on the ground plane.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();

            // Citizens whose ids are not in this set afterwards are treated as made by the test
            // and removed.
            HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
            List<GameObject> spawned = new List<GameObject>();
            List<ColonyBuilding> buildings = new List<ColonyBuilding>();
            // Saved so the finally block can put the setting back whatever way the test ends.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;

            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(spawn, 90f, true);

                ColonyBuilding hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    spawn + forward * 8f, Quaternion.LookRotation(forward), player.GetPlayerID());
                if (hall != null) buildings.Add(hall);
                DevHelpers.KeepNothing(hall);

                TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float t = 0f;
                // Polls every 0.5 s until the hall is founded or 20 s pass; a null hall skips the
                // loop at once.
                while (townHall != null && !townHall.Founded && t < 20f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                DevHelpers.EndFirstDays(hall != null ? hall.ColonyId : "");

                // The tower goes 16 m forward and 18 m right of the hall, in the hall's rotation,
                // and only when the hall exists.
                ColonyBuilding tower = hall == null ? null : DevHelpers.Place(BuildingTypes.Watchtower.PrefabName,
                    hall.transform.position + forward * 16f + right * 18f, hall.transform.rotation, player.GetPlayerID());
                if (tower != null) buildings.Add(tower);

                ConstructionModule site = tower != null ? tower.GetComponent<ConstructionModule>() : null;
                t = 0f;
                // Waits up to 15 s for the site to get an order, finishes it at once, then waits
                // up to 40 s for it to count as built.
                while (site != null && site.Order == null && t < 15f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                if (site != null && site.Order != null) site.FinishNow();
                t = 0f;
                while (site != null && !site.IsBuilt && t < 40f) { yield return new WaitForSeconds(0.5f); t += 0.5f; }

                Citizen guard = null;
                WorkerModule work = tower != null ? tower.GetComponent<WorkerModule>() : null;
                t = 0f;
                // Samples the tower's worker every 0.5 s for up to 30 s; only the Loaded state
                // counts as a hired guard.
                while (work != null && guard == null && t < 30f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (work.FindWorker(out Citizen c, out RosterEntry _) == WorkerModule.WorkerState.Loaded) guard = c;
                    t += 0.5f;
                }
                // Without a guard one failure is recorded; yield break still runs the finally
                // block, so cleanup happens.
                if (guard == null)
                {
                    Check("The Watchtower hires a guard", false);
                    yield break;
                }

                // The club goes into the tower's container; the loop below waits up to 40 s for
                // the guard to wield it, matched by its name token, and goes on even if she never
                // does.
                tower.GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
                t = 0f;
                while (guard.Body.GetCurrentWeapon()?.m_shared.m_name != "$item_club" && t < 40f)
                { yield return new WaitForSeconds(0.5f); t += 0.5f; }
                // time for the walk that brings her to the post
                yield return new WaitForSeconds(5f);

                // Her position after the walk is taken as the post; outward points flat from the
                // tower to her and falls back to the tower's forward when she is within 0.5 m of
                // its origin (squared length 0.25).
                Vector3 post = guard.Body.transform.position;
                Vector3 outward = post - tower.transform.position;
                outward.y = 0f;
                outward = outward.sqrMagnitude > 0.25f ? outward.normalized : tower.transform.forward;
                // Up crossed with outward gives a horizontal direction at right angles to outward,
                // along which the wall is laid.
                Vector3 sideways = Vector3.Cross(Vector3.up, outward);

                DevHelpers.ClearMonsters(tower.transform.position, 60f, true);

                // a wall across the straight line from the post to the Troll: the guard cannot do anything but go
                // round it, and "round" must not mean standing still
                GameObject wall = ZNetScene.instance.GetPrefab("woodwall");
                // Five pieces at offsets -4, -2, 0, 2 and 4 m along sideways, each 2 m out from
                // the post, put centres spanning 8 m across the line; each is raised 1 m above the
                // ground there.
                for (int i = -2; i <= 2; i++)
                {
                    Vector3 stake = post + outward * WallOut + sideways * (i * 2f);
                    stake.y = ZoneSystem.instance.GetGroundHeight(stake) + 1f;
                    spawned.Add(Object.Instantiate(wall, stake, Quaternion.LookRotation(outward)));
                }
                yield return new WaitForSeconds(1f);

                // The Troll stands 6.5 m out, 4.5 m beyond the wall on the same line, so the
                // straight path from the post is blocked.
                Vector3 spot = post + outward * TrollOut;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                // A failed spawn and a spawn with no Character both end in the same single
                // failure.
                Character troll = DevHelpers.Spawn("Troll", spot)?.GetComponent<Character>();
                if (troll == null)
                {
                    Check("A Troll stands behind the wall", false);
                    yield break;
                }
                spawned.Add(troll.gameObject);
                troll.SetHealth(5f); // so the fall is visible inside the watch

                // a stop is judged in the XZ plane: is the guard short of her weapon's reach there, standing still?
                int stall = 0;
                int worst = 0;
                Vector3 last = guard.Body.transform.position;
                // The loop condition and the check after each wait both end the watch as soon as
                // the Troll is gone or dead or the guard's body is lost.
                for (int i = 0; i < (int)WatchSeconds && troll != null && !troll.IsDead() && guard != null && guard.Body != null; i++)
                {
                    yield return new WaitForSeconds(1f);
                    if (troll == null || troll.IsDead() || guard == null || guard.Body == null) break;

                    Vector3 g = guard.Body.transform.position;
                    Vector3 e = troll.transform.position;
                    float gap = Utils.DistanceXZ(g, e);
                    // Reach is the larger of 1.5 m and the weapon's attack range, plus the Troll's
                    // radius; with no weapon the range counts as 0, so 1.5 m is used.
                    float need = Mathf.Max(MinReach, guard.Body.GetCurrentWeapon()?.m_shared.m_attack.m_attackRange ?? 0f) + troll.GetRadius();
                    // standing: she moved less than 0.15 m in the plane during the last second
                    bool standing = Utils.DistanceXZ(g, last) < 0.15f;
                    // A second adds to the run only if she is more than 0.2 m beyond reach,
                    // standing and not attacking; any other second resets it to 0. Example: reach
                    // 2.7 m, gap 3.5 m, standing still, so stall rises by one each second.
                    stall = gap > need + 0.2f && standing && !guard.Body.InAttack() ? stall + 1 : 0;
                    // Keeping the longest run means a stop that later ends still fails the check
                    // if it lasted 20 s.
                    worst = Mathf.Max(worst, stall);
                    last = g;

                    // Every fifth sample, starting with the first, logs positions and what a line
                    // cast 1 m above both finds between them.
                    if (i % 5 == 0)
                    {
                        Vector3 eye = g + Vector3.up * 1f;
                        Vector3 eye2 = e + Vector3.up * 1f;
                        int mask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small", "terrain");
                        string between = Physics.Linecast(eye, eye2, out RaycastHit hit, mask)
                            ? $"{hit.collider.transform.root.name} at {hit.distance:0.0} m" : "nothing";
                        Log.Event($"vc_guardstop: wall t={i} gap {gap:0.0} reach {need:0.0} guard at ({g.x:0.0},{g.y:0.0},{g.z:0.0}) Troll at ({e.x:0.0},{e.y:0.0},{e.z:0.0}) still {stall} s, between: {between}");
                    }
                }

                // A destroyed Troll compares equal to null, so it counts as fallen.
                bool fell = troll == null || troll.IsDead();
                Log.Event($"vc_guardstop: wall ended: {(fell ? "the Troll fell" : "the Troll still stands")}, longest stop out of reach {worst} s");
                // Passes only when the Troll fell and no run of out-of-reach standing reached 20
                // s.
                Check($"With a wall on the straight line the guard goes round and fells the Troll, never stopping short for {StallLimit} s ({(fell ? "fell" : "stands")}, longest stop {worst} s)",
                    fell && worst < StallLimit);
            }
            finally
            {
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                EnvMan.instance.m_debugTimeOfDay = false;
                // ToList takes the selection first, so removals do not happen while Citizen.All is
                // being enumerated.
                foreach (Citizen c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                    Remove(c.gameObject);
                foreach (GameObject go in spawned.Where(g => g != null)) Remove(go);
                foreach (ColonyBuilding b in buildings.Where(b => b != null)) Remove(b.gameObject);
                Log.Event($"vc_guardstop: done {s_pass} passed, {s_fail} failed");
            }
        }

        private static void Remove(GameObject go) => TestKit.Remove(go);

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_guardstop: " + (ok ? "PASS " : "FAIL ") + what);
        }
    }
}
