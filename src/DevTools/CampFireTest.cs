/*
 * Runs an in-game coroutine check that a founded camp keeps exactly one fire pit round its spot,
 * and that the camp's repair check and its old-fire sweep bring extra fire pits down. Run first
 * places a town hall ahead of the player at three turns. For each turn it waits for the hall to be
 * founded and given a build order, finishes the build at once and counts fire pits within Round.
 * It then builds a second camp behind the player, nudges its fire, repairs the camp, and adds a
 * twin fire and a fire tagged with another site. Check tallies results into two static counters
 * that Run zeroes, and the finally block removes the halls, their colonies' citizens and
 * site-owned pieces near both spots before reporting. CampWarnTestCommand starts a separate
 * camp-warning coroutine, and only on test worlds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.Construction.BuildCommand;
using static VikingColonies.DevTools.DevHelpers;

namespace VikingColonies.DevTools
{
    //
    // vc_campfiretest — a camp's fire built the pre-1.6.1 way, and its
    // repair: the repaired camp keeps one fire pit at the camp spot, whether
    // its fire is still standing, nudged by another mod, or left by an old camp.
    //
    internal static class CampFireTest
    {
        /// <summary>
        /// Fires counts by this radius, so the old-camp fire placed 5.58 m from the second spot
        /// falls inside it and shows up in the sweep check.
        /// </summary>
        private const float Round = 9f;       // radius searched for fire pits round a camp spot

        /// <summary>
        /// Check and Run share these static tallies, so two runs going at once would mix their
        /// counts.
        /// </summary>
        private static int s_pass;
        private static int s_fail;

        // Monsters near the camp stop its repair; this clears them first.
        private static void ClearForRepair(Vector3 spot)
        {
            DevHelpers.ClearMonsters(spot, 40f, true);
        }

        // Read after ClearForRepair, and said so when a monster is there.
        private static bool MonstersStill(ConstructionModule site)
        {
            // A missing site counts as no monsters, so the caller's checks go on.
            bool near = site != null && site.MonstersNearForTest;
            if (near)
            {
                Log.Event("vc_campfiretest: a monster is still by the camp after clearing; its repair skips");
            }
            return near;
        }

        /// <summary>
        /// Returns the positions of every piece within Round of spot whose prefab name is exactly
        /// "fire_pit"; the list's count is what each check compares.
        /// </summary>
        private static List<Vector3> Fires(Vector3 spot)
        {
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(spot, Round, pieces);
            return pieces.Where(p => p != null && Utils.GetPrefabName(p.gameObject) == "fire_pit")
                         .Select(p => p.transform.position)
                         .ToList();
        }

        private static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        /// <summary>
        /// Counts one result and logs it with PASS or FAIL; the totals are reported in Run's
        /// finally block.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_campfiretest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        public static IEnumerator Run(Player player)
        {
            // Zeroed at the start so the totals cover this run only.
            s_pass = s_fail = 0;
            Log.Event("vc_campfiretest: starting");
            // God mode is switched on if it is off, and is left on afterwards.
            if (!player.InGodMode())
            {
                player.SetGodMode(true);
            }

            // Flattening and normalizing the facing keeps both offsets horizontal when the player
            // looks up or down. The first spot lies 12 m ahead and the second 60 m behind, 72 m
            // apart, so neither the 9 m fire searches nor the 14 m cleanup reach the other camp.
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 spot = origin + forward * 12f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            Vector3 spot2 = origin - forward * 60f;
            spot2.y = ZoneSystem.instance.GetGroundHeight(spot2);

            ColonyBuilding hall = null;
            ColonyBuilding hall2 = null;
            string colony = "";
            string colony2 = "";
            HashSet<string> colonies = new HashSet<string>();
            try
            {
                DevHelpers.ClearMonsters(origin, 60f, true);

                // The first camp, placed again at three turns: one fire pit each time.
                int[] turns = { 0, 90, 180 };
                for (int i = 0; i < turns.Length; i++)
                {
                    // Each later turn first removes the previous hall and waits 3 s, so the
                    // earlier camp's pieces have time to go before the next camp is counted at the
                    // same spot.
                    if (hall != null)
                    {
                        Remove(hall.gameObject);
                        yield return new WaitForSeconds(3f);
                    }

                    // This is the player's facing turned 0°, 90° or 180° about the vertical axis.
                    Quaternion rotation = Quaternion.LookRotation(forward) * Quaternion.Euler(0f, turns[i], 0f);
                    hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, spot, rotation, player.GetPlayerID(), 0f, false, null);
                    TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                    ConstructionModule site = hall != null ? hall.GetComponent<ConstructionModule>() : null;

                    float waited = 0f;
                    // Each wait polls every 0.5 s for up to 20 s, 40 polls in all, first for
                    // founding and then for a build order. A timeout does not fail by itself:
                    // without an order putUp stays -1 and the check fails.
                    while (townHall != null && !townHall.Founded && waited < 20f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        waited += 0.5f;
                    }
                    waited = 0f;
                    while (site != null && site.Order == null && waited < 20f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        waited += 0.5f;
                    }
                    if (hall != null)
                    {
                        colony = hall.ColonyId;
                        colonies.Add(colony);
                    }

                    // FinishNow's count of pieces put up is logged, and -1 marks a camp that never
                    // got an order. The 12 s wait lets the built pieces settle before fires are
                    // counted.
                    int putUp = site != null && site.Order != null ? site.FinishNow() : -1;
                    yield return new WaitForSeconds(12f);

                    List<Vector3> fires = Fires(spot);
                    // Fire positions are logged relative to the spot as x and z offsets; for
                    // example, a pit at spot plus (2, 0, -1.5) logs as (2.0, -1.5).
                    Log.Event(string.Format("vc_campfiretest: camp {0} turned {1}°: {2} pieces put up at once, camp level {3}; fire pits round the spot ", i + 1, turns[i], putUp, site?.CampLevel ?? -1)
                        + string.Format("{0}: {1}", fires.Count, string.Join(", ", fires.Select(f => string.Format("({0:0.0}, {1:0.0})", f.x - spot.x, f.z - spot.z)))));
                    Check(string.Format("Camp {0}, placed again turned {1}°: one fire pit round its spot (pieces put up {2}, fire pits {3})", i + 1, turns[i], putUp, fires.Count),
                          putUp >= 0 && fires.Count == 1);
                }

                // The second camp, whose fire another mod nudges.
                Quaternion facing = Quaternion.LookRotation(spot - spot2);
                hall2 = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, spot2, facing, player.GetPlayerID(), 0f, false, null);
                ConstructionModule site2 = hall2 != null ? hall2.GetComponent<ConstructionModule>() : null;
                TownHallModule townHall2 = hall2 != null ? hall2.GetComponent<TownHallModule>() : null;

                float waited2 = 0f;
                while (townHall2 != null && !townHall2.Founded && waited2 < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited2 += 0.5f;
                }
                waited2 = 0f;
                while (site2 != null && site2.Order == null && waited2 < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited2 += 0.5f;
                }
                if (hall2 != null)
                {
                    colony2 = hall2.ColonyId;
                }

                // This is the same found-then-ordered sequence as the first camp, here for the
                // camp that faces the first spot.
                int putUp2 = site2 != null && site2.Order != null ? site2.FinishNow() : -1;
                yield return new WaitForSeconds(12f);

                List<Piece> near = new List<Piece>();
                Piece.GetAllPiecesInRadius(spot2, Round, near);
                // The first fire pit found is kept, and its pose, taken before the nudge, is
                // reused later for the twin. Without a fire the pose falls back to the spot and no
                // rotation.
                Piece fire = near.FirstOrDefault(p => p != null && Utils.GetPrefabName(p.gameObject) == "fire_pit");
                Vector3 firePosition = fire != null ? fire.transform.position : spot2;
                Quaternion fireRotation = fire != null ? fire.transform.rotation : Quaternion.identity;
                int reopened = -1;

                // One frame passes after clearing before MonstersNearForTest is read.
                ClearForRepair(spot2);
                yield return null;
                bool monsters = MonstersStill(site2);

                if (fire != null && site2 != null)
                {
                    ZNetView view = fire.GetComponent<ZNetView>();
                    // Ownership is claimed first so this client writes the fire's ZDO as its
                    // owner.
                    if (view != null && view.IsValid() && !view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    // facing times Vector3.right is the camp's right-hand direction, so the fire
                    // moves 0.3 m that way and turns 20°. Both the transform and the ZDO are set
                    // so the nudged pose is also the networked one.
                    Vector3 moved = fire.transform.position + facing * Vector3.right * 0.3f;
                    Quaternion turned = fire.transform.rotation * Quaternion.Euler(0f, 20f, 0f);
                    fire.transform.SetPositionAndRotation(moved, turned);
                    if (view != null && view.IsValid())
                    {
                        view.GetZDO().SetPosition(moved);
                        view.GetZDO().SetRotation(turned);
                    }
                    yield return new WaitForSeconds(1f);

                    // The repair check returns how many pieces it reopened, and they are finished
                    // at once only when there is at least one.
                    reopened = site2.CheckForRepair();
                    if (reopened > 0)
                    {
                        site2.FinishNow();
                    }
                    yield return new WaitForSeconds(12f);
                }

                List<Vector3> fires2 = Fires(spot2);
                Log.Event(string.Format("vc_campfiretest: camp with its fire moved 0.3 m and turned 20°: {0} pieces put up at once, its repair reopened {1} pieces; ", putUp2, reopened)
                    + string.Format("fire pits round it {0}: {1}", fires2.Count, string.Join(", ", fires2.Select(f => string.Format("({0:0.0}, {1:0.0})", f.x - spot2.x, f.z - spot2.z)))));
                // To pass, the build must have been finished, the fire found, no monster left
                // nearby and exactly one fire pit counted afterwards.
                Check(string.Format("A camp whose fire another mod moved a little keeps one fire (pieces put up {0}, the fire found {1}, repair reopened {2}, ", putUp2, fire != null, reopened)
                      + string.Format("monsters by it {0}, fire pits {1})", monsters, fires2.Count),
                      putUp2 >= 0 && fire != null && !monsters && fires2.Count == 1);

                // Fires left the pre-1.6.1 way: a twin beside the camp's own, and an old camp's.
                GameObject firePrefab = ZNetScene.instance.GetPrefab("fire_pit");
                // Without the fire prefab or the second camp, both sweep checks are replaced by a
                // single failing check.
                if (firePrefab != null && hall2 != null && site2 != null)
                {
                    ClearForRepair(spot2);
                    yield return null;
                    MonstersStill(site2);

                    // The twin goes at the fire's pose from before the nudge, 0.3 m from the
                    // nudged fire and tagged with this camp's site. The count should read 2 before
                    // the repair check and 1 after it.
                    PiecePlacer.Place(firePrefab, firePosition, fireRotation, hall2.Id, player.GetPlayerID());
                    int twinBefore = Fires(spot2).Count;
                    yield return new WaitForSeconds(1f);
                    site2.CheckForRepair();
                    yield return new WaitForSeconds(2f);

                    List<Vector3> twinAfter = Fires(spot2);
                    Check(string.Format("A twin fire built beside the nudged one before 1.6.1 comes down with the repair check (fire pits {0}, then {1})", twinBefore, twinAfter.Count),
                          twinBefore == 2 && twinAfter.Count == 1);

                    // This fire sits 5.58 m to the camp's right under a different site id. Here
                    // the sweep, not the repair check, is expected to take the count from 2 back
                    // to 1.
                    Vector3 oldSpot = spot2 + facing * Vector3.right * 5.58f;
                    PiecePlacer.Place(firePrefab, oldSpot, fireRotation, "a-camp-taken-away-long-ago", player.GetPlayerID());
                    int oldBefore = Fires(spot2).Count;
                    yield return new WaitForSeconds(1f);
                    site2.SweepOldFires();
                    yield return new WaitForSeconds(2f);

                    List<Vector3> oldAfter = Fires(spot2);
                    Check(string.Format("An old camp's fire left before 1.6.1 comes down with the camp's sweep (fire pits {0}, then {1})", oldBefore, oldAfter.Count),
                          oldBefore == 2 && oldAfter.Count == 1);
                }
                else
                {
                    Check("The fire pit's prefab and the second camp are there", false);
                }
            }
            finally
            {
                // Cleanup runs whether the checks passed or failed.
                if (hall != null)
                {
                    Remove(hall.gameObject);
                }
                if (hall2 != null)
                {
                    Remove(hall2.gameObject);
                }
                // Citizens are matched by either camp's colony id and copied to a list before any
                // is removed.
                foreach (Citizen citizen in Citizen.All.Where(c => c != null && (colonies.Contains(c.Record.ColonyId) || c.Record.ColonyId == colony2)).ToList())
                {
                    Remove(citizen.gameObject);
                }

                // Both searches fill one list. Only pieces that SiteOf ties to a site are removed,
                // so pieces without a site tag stay.
                List<Piece> leftovers = new List<Piece>();
                Piece.GetAllPiecesInRadius(spot, 14f, leftovers);
                Piece.GetAllPiecesInRadius(spot2, 14f, leftovers);
                foreach (Piece piece in leftovers.Where(p => p != null && PiecePlacer.SiteOf(p.gameObject).Length > 0).ToList())
                {
                    Remove(piece.gameObject);
                }

                Log.Event(string.Format("vc_campfiretest: done — {0} passed, {1} failed", s_pass, s_fail));
                // The null-conditional skips the on-screen message when no local player is left.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format("vc_campfiretest: {0} passed, {1} failed", s_pass, s_fail));
            }
        }
    }

    internal sealed class CampWarnTestCommand : ConsoleCommand
    {
        public override string Name => "vc_campwarntest";
        public override string Help => "VikingColonies (test worlds): camps founded by the Black Forest, by water, by a nest and on plain meadow (spots found within 800 m), each with its warning checked. Removes the camps.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // The command refuses to run without a local player, a running ZNet, and a world that
            // TestWorlds names as a test world.
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                Print("vc_campwarntest: test worlds only");
                return;
            }
            // The plugin runs the coroutine, so the test goes on after this command returns.
            Plugin.Instance.StartCoroutine(CampWarnTest.Run(player));
        }
    }
}
