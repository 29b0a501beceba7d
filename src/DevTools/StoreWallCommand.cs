/*
 * Runs as a test-world console command that builds a small colony in front of the player and puts
 * one courier through eight staged Resin deliveries from behind a storehouse's back wall, adding
 * each PASS or FAIL to shared static counters. Run(string[]) starts the Run(Player) coroutine.
 * That coroutine places buildings and waits on Finish, raises the storehouse to level 2, hires the
 * courier, and finds the back wall's outer face with one linecast. Each case then empties the
 * shelves, waits through Idle/IdleNow, moves the courier and watches Resin counts. Sweep and
 * SweepChests compare the knee-height first-hit linecast in OldWalkSees with
 * CitizenAI.NoWallBetween over grids of spots behind the wall, and SweepChests supplies case 8's
 * chest and spot. The finally block restores the changed settings and wipes what was built, both
 * when the coroutine completes and when it breaks out early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;
using Jotunn.Entities;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_storewall</c> (test worlds) - a courier behind a level 2 storehouse's back wall must go round by its door
    /// to the drop-off chest.  The store is built, finished, raised to level 2 and finished again, the lumberjack's hut
    /// is built, a courier is hired, and from spots behind the back wall the courier has to carry Resin from the store
    /// to the Lumberjack.  Each case prints what the walk's old first-piece look and the one wall answer say from where
    /// the courier stands, and a sweep over the store's chests picks the one where the two answers differ for case 8.
    /// </summary>
    internal sealed class StoreWallCommand : ConsoleCommand
    {
        /// <summary>
        /// Upper bound on each case's watch loop, which samples every 0.5 s, so a case takes at
        /// most 300 samples.
        /// </summary>
        private const float TripSeconds = 150f;
        /// <summary>
        /// Only spots within this XZ distance of a chest can count in OldWalkStops, so SweepChests
        /// ignores gaps too far out for a hand-over.
        /// </summary>
        private const float ReachForGap = 2.3f;
        /// <summary>
        /// Height added to both ends of every diagnostic ray, so the rays run above the ground
        /// rather than along it.
        /// </summary>
        private const float Knee = 0.4f;

        /// <summary>
        /// Shared by every Check call in a run, reset at the start of Run(Player) and reported in
        /// the finally block.
        /// </summary>
        private static int s_pass, s_fail;

        public override string Name => "vc_storewall";
        public override string Help => "VikingColonies (test worlds): a courier behind a level-2 storehouse's back wall must go round by its door to the drop-off chest";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Needs a local player, and stops when RefuseOutsideTestWorld returns true. The work
            // waits for minutes, so it runs as a coroutine on the plugin instance, wrapped by
            // LifeTest.Guarded.
            if (player == null || DevHelpers.RefuseOutsideTestWorld(Name)) return;
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(Run(player)));
        }

        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event($"vc_storewall: {(ok ? "PASS" : "FAIL")} {what}");
        }

        /// <summary>
        /// Keeps x and z and replaces y with the terrain height there, so spots computed from wall
        /// faces or rotated offsets stand on the ground.
        /// </summary>
        private static Vector3 OnGround(Vector3 p) =>
            new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);

        /// <summary>
        /// Builds a construction site - wait for the order, then finish the moment it is on it.
        /// </summary>
        private static IEnumerator Finish(ColonyBuilding building)
        {
            // A null building or one with no ConstructionModule ends at once. Otherwise it waits
            // up to 15 s for an order. FinishNow is called only if an order exists, and the second
            // wait still runs up to 40 s for IsBuilt even when it was skipped.
            var site = building != null ? building.GetComponent<ConstructionModule>() : null;
            var guard = 0f;
            while (site != null && site.Order == null && guard < 15f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
            if (site != null && site.Order != null) site.FinishNow();
            guard = 0f;
            while (site != null && !site.IsBuilt && guard < 40f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
        }

        private static IEnumerator Run(Player player)
        {
            // The counters are static, so they are zeroed here; otherwise totals would carry over
            // from an earlier run.
            s_pass = s_fail = 0;
            Log.Event("vc_storewall: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            // The time of day is pinned for the whole test and the flag is cleared again in the
            // finally block.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            var origin = player.transform.position;
            var forward = player.transform.forward;
            var right = player.transform.right;
            // The player's axes are flattened and renormalised, so every placement offset is
            // horizontal and LookRotation gives an upright facing.
            forward.y = right.y = 0f;
            forward.Normalize();
            right.Normalize();
            var facing = Quaternion.LookRotation(forward);
            // The setting is saved before it is forced to false, so the finally block can put back
            // whatever value the player had.
            var walkInWas = ColonyConfig.NewcomersWalkIn.Value;

            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 80f, true);

                // Town hall
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, facing, player.GetPlayerID(), 0f, false, null);
                DevHelpers.KeepNothing(hall);
                var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
                var guard = 0f;
                // Waits up to 20 s for the hall to be founded. On failure it records one FAIL and
                // ends, and the finally block still cleans up.
                while (townHall != null && !townHall.Founded && guard < 20f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
                if (hall == null || townHall == null || !townHall.Founded) { Check($"A Town Hall is founded (hall {hall != null})", false); yield break; }
                // Later buildings are awaited until their ColonyId equals this one, which shows
                // they have joined the same colony.
                var colony = hall.ColonyId;
                var hallAt = hall.transform.position;

                // Builder's hut and storehouse
                var builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, OnGround(hallAt + right * 16f), facing, player.GetPlayerID(), 0f, false, null);
                guard = 0f;
                // The same pattern is used for each building: up to 15 s for it to join the
                // colony, then auto-hire is switched off, so the only hire in the run is the
                // explicit RequestHire on the storehouse below.
                while (builderHut != null && builderHut.ColonyId != colony && guard < 15f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
                builderHut?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
                // Unlike the other placements, which pass 0f, the storehouse is given
                // SiteSurvey.StartRaise for its type.
                var store = DevHelpers.Place(BuildingTypes.Storehouse.PrefabName, OnGround(hallAt + forward * 16f), facing,
                    player.GetPlayerID(), SiteSurvey.StartRaise(BuildingTypes.Storehouse), false, null);
                guard = 0f;
                while (store != null && store.ColonyId != colony && guard < 15f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
                store?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
                // The storehouse must come with its Storehouse component, since every later step
                // reads its stores and containers.
                if (store == null || store.Storehouse == null) { Check("A storehouse is placed with its store", false); yield break; }
                yield return Finish(store);

                // The second level: raise the site's order to level 2 and finish it
                var site = store.GetComponent<ConstructionModule>();
                // The level before the upgrade is recorded, so the wait below ends as soon as
                // Level changes at all, for up to 60 s. The new site order is then finished like
                // the first; the check further on requires Level == 2.
                var levelWas = store.Level;
                site.RequestUpgradeNow();
                guard = 0f;
                while (store.Level == levelWas && guard < 60f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
                yield return Finish(store);

                // The lumberjack's hut, which wants the Resin
                yield return new WaitForSeconds(3f);
                // The hall sits at the centre: the builder's hut is 16 m to its right, the
                // storehouse 16 m ahead and the lumberjack's hut 16 m behind.
                var lumber = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hallAt - forward * 16f), facing, player.GetPlayerID(), 0f, false, null);
                guard = 0f;
                while (lumber != null && lumber.ColonyId != colony && guard < 15f) { yield return new WaitForSeconds(0.5f); guard += 0.5f; }
                lumber?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
                DevHelpers.KeepNothing(lumber);
                // Every store of every valid building in the colony is emptied, so no stray Resin
                // can satisfy a case.
                foreach (var b in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony))
                    foreach (var course in b.Stores) course.GetComponent<Container>().GetInventory().RemoveAll();

                // The courier: hired into the storehouse
                var worker = store.GetComponent<WorkerModule>();
                // After the hire request, FindWorker is polled every 0.5 s for up to 15 s. Only a
                // Loaded result is taken as the courier.
                worker.RequestHire();
                Citizen courier = null;
                guard = 0f;
                while (courier == null && guard < 15f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (worker.FindWorker(out var citizen, out _) == WorkerModule.WorkerState.Loaded) courier = citizen;
                    guard += 0.5f;
                }
                var door = DevHelpers.DoorOf(site);
                Check($"A level-2 storehouse with its door and a courier (level {store.Level}, door {door != null}, courier {courier?.CitizenName ?? "nobody"}, " +
                    $"lumberjack's hut {lumber != null})", store.Level == 2 && door != null && courier != null && lumber != null);
                // A wrong level only fails the check above. A missing courier, door or hut stops
                // the run, because every case needs all three.
                if (courier == null || door == null || lumber == null) yield break;
                var ai = courier.GetComponent<CitizenAI>();
                // The storehouse's own position is used as the drop-off chest's spot in every
                // case.
                var chestAt = store.transform.position;

                // The back wall: on the side of the chest away from the door
                var back = (chestAt - door.transform.position);
                back.y = 0f;
                back.Normalize();
                var side = Vector3.Cross(Vector3.up, back);

                // A ray from 14 m out behind the chest, at 0.8 m height and toward it, on the
                // piece layer. Its first hit is taken as the outer face of the back wall, and
                // every stand spot is measured from that point.
                if (!Physics.Linecast(chestAt + back * 14f + Vector3.up * 0.8f, chestAt + Vector3.up * 0.8f,
                        out var outerFace, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                {
                    Check("A wall behind the storehouse's chest", false);
                    yield break;
                }
                // The storehouse's own Container, into which each case puts the 12 Resin.
                var dropOff = store.GetComponent<Container>().GetInventory();
                Sweep(courier, ai, outerFace.point, back, side, chestAt, "the store's own container");
                // A point 0.7 m out from the wall face, which is case 1's stand spot (offset 0,
                // depth 0.7). SweepChests centres its fine grid here.
                var goal = OnGround(outerFace.point + back * 0.7f);

                // The chest of the store where the two answers differ most round case 1's spot, for case 8
                var gapChest = SweepChests(courier, ai, store, outerFace.point, back, side, goal, out var gapSpot);
                // Makes sure only one extra sweep toward a walk goal is logged across all the
                // cases.
                var sweptGoal = false;

                // Case i+1 stands at the wall face + back * depths[i] + side * offsets[i]. For
                // example, case 4 is 18 m out and 14 m toward -side, and case 6 repeats case 1's
                // spot with the extra chest present. The two arrays must stay the same length.
                var offsets = new[] { 0f, 1.2f, -1.2f, -14f, 6f, 0f, -14f };
                var depths = new[] { 0.7f, 0.7f, 0.7f, 18f, 12f, 0.7f, 18f };
                var made = new List<GameObject>();
                for (var i = 0; i < offsets.Length; i++)
                {
                    // Only case 6 adds the chest. It stays for case 7 and is destroyed after the
                    // loop, then the test waits 14 s before the case starts.
                    if (i == 5)
                    {
                        // A plain chest 0.43 m in front of the drop-off
                        var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                        var spawned = prefab != null ? UnityEngine.Object.Instantiate(prefab, chestAt - back * 0.43f,
                            store.transform.rotation) : null;
                        if (spawned != null)
                        {
                            if (spawned.GetComponent<Piece>() is Piece piece) piece.SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
                            made.Add(spawned);
                        }
                        Log.Event($"vc_storewall: a plain chest put 0.43 m in front of the drop-off inside ({spawned != null})");
                        yield return new WaitForSeconds(14f);
                    }

                    // The Lumberjack wants 5 Resin, and what the courier was told is forgotten so each case decides afresh
                    StockTab.SetForTest(lumber, "Resin", 5);
                    ai.ForgetExplainedForTest();
                    yield return Idle(courier, ai, i + 1);
                    // The shelves are cleared until the courier is idle with empty hands
                    for (var again = 0; again < 3; again++)
                    {
                        lumber.Storage.GetComponent<Container>().GetInventory().RemoveAll();
                        foreach (var course in store.Stores) course.GetComponent<Container>().GetInventory().RemoveAll();
                        dropOff.RemoveAll();
                        yield return new WaitForSeconds(2f);
                        if (IdleNow(courier, ai)) break;
                        yield return Idle(courier, ai, i + 1);
                    }

                    // Lifted 0.1 m above the ground height.
                    var stand = OnGround(outerFace.point + back * depths[i] + side * offsets[i]);
                    stand.y += 0.1f;
                    // The transform and the rigidbody are both moved and the velocity is zeroed,
                    // so the body does not keep its old place or speed. The walk is then forgotten
                    // so the courier plans afresh from here.
                    var rigidbody = courier.GetComponent<Rigidbody>();
                    courier.transform.position = stand;
                    if (rigidbody != null) { rigidbody.position = stand; rigidbody.velocity = Vector3.zero; }
                    ai.ForgetWalkForTest();
                    yield return new WaitForSeconds(1.5f);
                    // Logged only, this records whether NoWallBetween sees a wall from the new
                    // spot to the chest before any walking.
                    var wall = !ai.NoWallBetween(chestAt);
                    CourierJob.MaxHandDistanceForTest = 0f;
                    // The Resin is added only after the courier is placed and idle. The count is
                    // taken straight away as the baseline, and any drop below it means the courier
                    // took some.
                    dropOff.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 12);
                    var stored = StoredCount(store, "Resin");
                    Log.Event($"vc_storewall: case {i + 1}: {courier.CitizenName} put at ({stand.x:0.0}, {stand.y:0.0}, {stand.z:0.0}) behind the back wall, " +
                        $"{Utils.DistanceXZ(stand, chestAt):0.0} m from the chest, wall between {wall}");
                    var t = -1f;
                    var throughWall = false;
                    for (var sec = 0f; sec < TripSeconds; sec += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        // sec advances in exact 0.5 steps, so this fires at 5, 10, 15 s and so on,
                        // and only until the Resin has been taken.
                        if (t < 0f && Mathf.Repeat(sec, 5f) < 0.01f && sec > 0f)
                        {
                            var at = courier.transform.position;
                            // If the walk was updated within the last second, its current goal is
                            // measured; otherwise the chest is.
                            var goalMoves = Time.time - ai.LastWalkAt < 1f;
                            var target = goalMoves ? ai.WalkGoal : chestAt;
                            var way = ai.WayForTest();
                            var fromEnd = way.Count > 0 ? $"{Utils.DistanceXZ(way[way.Count - 1], target):0.0} m from the goal" : "none";
                            Log.Event($"vc_storewall: case {i + 1} at {sec:0} s: {Utils.DistanceXZ(at, target):0.0} m from {(goalMoves ? "the walk's goal" : "the chest")} " +
                                $"({target.x:0.0}, {target.y:0.00}, {target.z:0.0}; the container {Utils.DistanceXZ(target, chestAt):0.0} m from it) at ({at.x:0.0}, {at.y:0.00}, {at.z:0.0}), " +
                                $"the walk sees a wall {ai.WallBetweenForTest(target)} (the old first-piece look: {WalkStopsAt(at, target)}), the hand-over {!ai.NoWallBetween(target)} ({HandStopsAt(at, target)}), " +
                                $"at a door {ai.UsingDoor}, way ends {fromEnd}");
                            // A walk goal more than 0.2 m from the chest gets one grid sweep of
                            // its own, the first time it is seen in any case.
                            if (goalMoves && !sweptGoal && Utils.DistanceXZ(target, chestAt) > 0.2f)
                            {
                                sweptGoal = true;
                                Sweep(courier, ai, outerFace.point, back, side, target, $"the walk's goal in case {i + 1}");
                            }
                        }
                        // The first drop in the store's Resin fixes the take time. The wall answer
                        // at that moment records whether the courier took it with the wall still
                        // in between.
                        if (StoredCount(store, "Resin") < stored && t < 0f)
                        {
                            t = sec;
                            throughWall = !ai.NoWallBetween(chestAt); // what stopped the walk short of the chest
                        }
                        if (StoredCount(lumber, "Resin") >= 5) break;
                    }
                    // A case passes only if the Resin was taken, no wall stood between courier and
                    // chest at that moment, and the hut ended with 5.
                    Check($"case {i + 1}: from behind the back wall the courier goes round by the door and takes the Resin (" +
                        $"taken after {(t < 0 ? "never" : t.ToString("0") + " s")}, through the wall {throughWall}, at the Lumberjack's {StoredCount(lumber, "Resin")} of 5)",
                        t >= 0 && !throughWall && StoredCount(lumber, "Resin") >= 5);
                    yield return new WaitForSeconds(3f);
                }
                foreach (var extra in made) if (extra != null) ZNetScene.instance.Destroy(extra);
                made.Clear();

                // Case 8: the Resin is in the chest where the two answers differ, and the courier stands at the spot the sweep found
                if (gapChest == null)
                {
                    Check("case 8: a chest of the store where the walk's old look and the one wall answer differ behind the back wall (none: the gap isn't where the design says; the DIAG lines go back in for one run)", false);
                }
                else
                {
                    // Case 8 waits and clears as the earlier cases do, and then the only Resin in
                    // the colony is the 5 put into the chosen chest.
                    yield return new WaitForSeconds(14f);
                    yield return Idle(courier, ai, 8);
                    lumber.Storage.GetComponent<Container>().GetInventory().RemoveAll();
                    foreach (var course in store.Stores) course.GetComponent<Container>().GetInventory().RemoveAll();
                    dropOff.RemoveAll();
                    StockTab.SetForTest(lumber, "Resin", 5);
                    yield return new WaitForSeconds(2f);
                    ai.ForgetExplainedForTest();
                    // In this case, stand is the chosen chest's own position, not a spot behind
                    // the wall.
                    var stand = gapChest.transform.position;
                    CourierJob.MaxHandDistanceForTest = 0f;
                    var gapInventory = gapChest.GetComponent<Container>().GetInventory();
                    var resin = ObjectDB.instance.GetItemPrefab("Resin");
                    gapInventory.AddItem(resin, 5);
                    // CountItems matches on the item's shared name, not the prefab name "Resin"
                    // that StoredCount looks up.
                    var resinName = resin.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

                    // Wait for the courier to take up the Deliver
                    var waited = 0f;
                    // Checked every frame for up to 30 s of frame time, so the courier is moved
                    // only once it holds a Deliver task for that chest.
                    while (waited < 30f)
                    {
                        var task = (ai.JobForTest as CourierJob)?.TaskForTest;
                        if (task != null && task.Kind == CourierTaskKind.Deliver) break;
                        yield return null;
                        waited += Time.deltaTime;
                    }

                    var spot = gapSpot;
                    spot.y += 0.1f;
                    var rigidbody = courier.GetComponent<Rigidbody>();
                    courier.transform.position = spot;
                    if (rigidbody != null) { rigidbody.position = spot; rigidbody.velocity = Vector3.zero; }
                    ai.ForgetWalkForTest();
                    // The chest's Resin just before the courier moves is the baseline for the take
                    // below.
                    var held = gapInventory.CountItems(resinName, -1, true);
                    yield return new WaitForSeconds(0.5f);
                    var after = courier.transform.position;
                    Log.Event("vc_storewall: case 8: the Deliver " + (waited < 30f ? $"theirs after {waited:0.0} s" : "not theirs within 30 s") + "; " +
                        $"{courier.CitizenName} put at ({spot.x:0.00}, {spot.y:0.00}, {spot.z:0.00}), 0.5 s later at ({after.x:0.00}, {after.y:0.00}, {after.z:0.00}) behind the back wall, " +
                        $"{Utils.DistanceXZ(spot, stand):0.00} m from the {Utils.GetPrefabName(gapChest.gameObject)} at ({stand.x:0.00}, {stand.z:0.00}) " +
                        $"holding the only Resin ({held}); the walk's old look sees a wall {OldWalkSees(spot, stand)} ({WalkStopsAt(spot, stand)}), " +
                        $"the one wall answer {!ai.NoWallBetween(stand)} ({HandStopsAt(spot, stand)})");

                    var taken = -1f;
                    var throughWall = false;
                    for (var sec = 0f; sec < TripSeconds; sec += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        if (taken < 0f && Mathf.Repeat(sec, 5f) < 0.01f && sec > 0f)
                        {
                            var at = courier.transform.position;
                            var walking = Time.time - ai.LastWalkAt < 1f;
                            Log.Event($"vc_storewall: case 8 at {sec:0} s: {Utils.DistanceXZ(at, stand):0.00} m from the chest at ({at.x:0.0}, {at.y:0.00}, {at.z:0.0}), " +
                                $"walking {walking} (its goal {Utils.DistanceXZ(ai.WalkGoal, stand):0.00} m from the chest), the walk sees a wall {ai.WallBetweenForTest(stand)}, " +
                                $"the hand-over {!ai.NoWallBetween(stand)}, at a door {ai.UsingDoor}");
                        }
                        // The take is detected on the chest itself, not on the store's total,
                        // since the Resin sits only in that chest.
                        if (gapInventory.CountItems(resinName, -1, true) < held && taken < 0f)
                        {
                            taken = sec;
                            throughWall = !ai.NoWallBetween(stand);
                        }
                        if (StoredCount(lumber, "Resin") >= 5) break;
                    }
                    Check("case 8: from the spot where the looks differ the courier goes round by the door and takes the Resin from that chest " +
                        $"(taken after {(taken < 0f ? "never" : taken.ToString("0") + " s")}, through the wall {throughWall}, at the Lumberjack's {StoredCount(lumber, "Resin")} of 5)",
                        taken >= 0f && !throughWall && StoredCount(lumber, "Resin") >= 5);
                }
            }
            finally
            {
                // Runs however the try block ends, including the early yield breaks. The setting
                // and time-of-day flag are restored, then the buildings within 60 m of the start
                // are wiped.
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
                EnvMan.instance.m_debugTimeOfDay = false;
                Log.Event("vc_storewall: removed what it made: " + DevHelpers.WipeColonies(origin, 60f));
                Log.Event($"vc_storewall: done {s_pass} passed, {s_fail} failed");
            }
        }

        /// <summary>
        /// Counts the spots of a grid behind the back wall where the walk's old first-piece look and the
        /// <c>NoWallBetween</c> answer differ towards the goal, and logs the first of them.
        /// </summary>
        private static void Sweep(Citizen courier, CitizenAI ai, Vector3 face, Vector3 back, Vector3 side,
            Vector3 goal, string what)
        {
            // The grid runs 21 steps across (-2.5 to 2.5 m in 0.25 m steps) by 6 steps out (0.3 to
            // 1.8 m from the wall face along back), so 126 spots. The +0.001 keeps each last step
            // in despite float rounding.
            int spots = 0, differ = 0;
            var firstGap = "";
            var original = courier.transform.position;
            for (float z = -2.5f; z <= 2.5f + 0.001f; z += 0.25f) for (float y = 0.3f; y <= 1.8f + 0.001f; y += 0.3f)
            {
                var spot = OnGround(face + back * y + side * z);
                // NoWallBetween takes only the goal, so the courier itself is moved to each spot
                // before asking. Its position is put back when the sweep ends.
                courier.transform.position = spot;
                spots++;
                var oldLook = OldWalkSees(spot, goal);
                var handOver = !ai.NoWallBetween(goal);
                if (oldLook != handOver)
                {
                    differ++;
                    if (firstGap.Length == 0)
                        firstGap = $" (first at {z:+0.00;-0.00} to the side, {y:0.0} m out: the old look sees a wall {oldLook} ({WalkStopsAt(spot, goal)}), " +
                            $"the one wall answer {handOver} ({HandStopsAt(spot, goal)}))";
                }
            }
            courier.transform.position = original;
            Log.Event($"vc_storewall: the walk's old look and the one wall answer differ at {differ} of {spots} spots " +
                $"behind the back wall, to {what}{firstGap}");
        }

        /// <summary>
        /// Polls IdleNow every 0.5 s for up to 60 s. A logged time under 60 s means the courier
        /// went idle; it is logged only and nothing fails here.
        /// </summary>
        private static IEnumerator Idle(Citizen courier, CitizenAI ai, int n)
        {
            var guard = 0f;
            while (guard < 60f) { if (IdleNow(courier, ai)) break; yield return new WaitForSeconds(0.5f); guard += 0.5f; }
            Log.Event($"vc_storewall: case {n}: the courier {(guard < 60f ? $"idle, hands empty, after {guard:0.0} s" : "still busy after 60 s")}");
        }

        private static bool IdleNow(Citizen courier, CitizenAI ai)
        {
            var job = ai.JobForTest as CourierJob;
            // False when the courier's job is not a CourierJob. Otherwise idle means no current
            // task and nothing carried.
            return job != null && job.TaskForTest == null && courier.Carry.Total == 0;
        }

        /// <summary>
        /// For each chest of the store, counts where the two looks differ behind the back wall and round case 1's spot,
        /// and returns the chest with the most spots near case 1's spot where the old walk stops, together with a spot
        /// whose four neighbours the old walk stops at as well.
        /// </summary>
        private static StorageModule SweepChests(Citizen courier, CitizenAI ai, ColonyBuilding store, Vector3 face,
            Vector3 back, Vector3 side, Vector3 stand, out Vector3 spot)
        {
            // best starts at 0 and only a chest with a stuck spot and a strictly higher count
            // replaces it, so ties keep the earlier chest. With no such chest the method returns
            // null and spot stays zero.
            spot = Vector3.zero;
            StorageModule storage = null;
            var best = 0;
            var original = courier.transform.position;
            var index = 0;
            foreach (var chest in store.Stores)
            {
                // Counted before the null skip, so the logged chest numbers follow the order of
                // store.Stores.
                index++;
                if (chest == null) continue;
                var pivot = chest.transform.position;
                var walls = 0;
                var spots = 0;
                for (float z = -2.5f; z <= 2.5f + 0.001f; z += 0.25f) for (float y = 0.3f; y <= 1.8f + 0.001f; y += 0.3f)
                {
                    spots++;
                    if (Differs(courier, ai, OnGround(face + back * y + side * z), pivot)) walls++;
                }
                // 0.05 m steps across and deep round case 1's spot: 169 spots
                var differNear = 0;
                var falseWalk = 0;
                // The fine grid has 13 x 13 = 169 cells, 0.05 m apart along side and back,
                // covering ±0.3 m round stand. Cell [x + 6, z2 + 6] records whether OldWalkStops
                // holds there.
                var open = new bool[13, 13];
                for (var x = -6; x <= 6; x++) for (var z2 = -6; z2 <= 6; z2++)
                {
                    var probe = OnGround(stand + side * (x * 0.05f) + back * (z2 * 0.05f));
                    if (Differs(courier, ai, probe, pivot)) differNear++;
                    var mine = OldWalkStops(courier, ai, probe, pivot);
                    open[x + 6, z2 + 6] = mine;
                    if (mine) falseWalk++;
                }
                // A spot the old walk stops at whose four neighbours it stops at too
                var stuck = Vector3.zero;
                var found = false;
                // Only the inner 11 x 11 cells are tried, so all four neighbours exist. The first
                // match in x-then-z order wins, giving a spot where a small slip of the courier
                // still lands on a spot the check flags.
                for (var x = -5; x < 6 && !found; x++) for (var z2 = -5; z2 < 6 && !found; z2++)
                    if (open[x + 6, z2 + 6] && open[x + 5, z2 + 6] && open[x + 7, z2 + 6] && open[x + 6, z2 + 5] && open[x + 6, z2 + 7])
                    {
                        found = true;
                        stuck = OnGround(stand + side * (x * 0.05f) + back * (z2 * 0.05f));
                    }
                // The chest's position in the storehouse's local frame, logged so the chest can be
                // told apart by its place in the plan.
                var relative = store.transform.InverseTransformPoint(pivot);
                var extra = "";
                if (found)
                {
                    // The courier is left at the stuck spot only while the log text is built, and
                    // is restored after the loop.
                    courier.transform.position = stuck;
                    extra = $"; a sure spot {Utils.DistanceXZ(stuck, pivot):0.00} m from it: the old look {WalkStopsAt(stuck, pivot)}, the one wall answer {HandStopsAt(stuck, pivot)}";
                }
                Log.Event($"vc_storewall: chest {index} ({Utils.GetPrefabName(chest.gameObject)}, plan {relative.x:0.00}, {relative.z:0.00}): the two looks differ at {walls} of {spots} " +
                    $"spots behind the back wall and {differNear} of {169} round case 1's spot, {falseWalk} of them where the old walk " +
                    $"stops (no wall to it, a wall to the one answer, within {ReachForGap} m){extra}");
                if (found && falseWalk > best) { storage = chest; best = falseWalk; spot = stuck; }
            }
            courier.transform.position = original;
            return storage;
        }

        private static bool Differs(Citizen courier, CitizenAI ai, Vector3 at, Vector3 goal)
        {
            courier.transform.position = at;
            // True where the first-hit linecast and NoWallBetween disagree about a wall from this
            // spot to the goal.
            return OldWalkSees(at, goal) != !ai.NoWallBetween(goal);
        }
        /// <summary>Old look open, the one wall answer walled, within <see cref="ReachForGap"/> of the chest.</summary>
        private static bool OldWalkStops(Citizen courier, CitizenAI ai, Vector3 at, Vector3 goal)
        {
            // Spots farther than ReachForGap on the XZ plane are never counted, without moving the
            // courier or casting.
            if (Utils.DistanceXZ(at, goal) > ReachForGap) return false;
            courier.transform.position = at;
            return !OldWalkSees(at, goal) && !ai.NoWallBetween(goal);
        }

        /// <summary>The old first-piece look: whether the first piece between two points at knee height is not the goal's own.</summary>
        private static bool OldWalkSees(Vector3 from, Vector3 goal)
        {
            // No piece hit means no wall. A hit without a Piece counts as a wall, and so does a
            // piece whose pivot is more than 0.5 m from the goal. For example, hitting the chest
            // itself (pivot 0.1 m away) counts as open.
            if (!Physics.Linecast(from + Vector3.up * Knee, goal + Vector3.up * Knee, out var hit, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)) return false;
            var piece = hit.collider.GetComponentInParent<Piece>();
            return piece == null || Utils.DistanceXZ(piece.transform.position, goal) > 0.5f;
        }

        private static string WalkStopsAt(Vector3 from, Vector3 goal)
        {
            var walk = "nothing on the line";
            // Describes the same single linecast as OldWalkSees, for the log.
            if (Physics.Linecast(from + Vector3.up * Knee, goal + Vector3.up * Knee, out var hit, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                walk = Named(hit, goal);
            return walk;
        }

        /// <summary>What the one wall answer passes and where it stops, at knee height from the spot to the goal.</summary>
        private static string HandStopsAt(Vector3 from, Vector3 goal)
        {
            var at = from + Vector3.up * Knee;
            var direction = goal + Vector3.up * Knee - at;
            var range = direction.magnitude;
            if (range < 0.01f) return "no line";
            // RaycastAll gives hits in no set order, so they are sorted by distance. Pieces that
            // are not structure, or lie within 0.5 m of the goal, are listed as passed. The first
            // structure piece, or any collider without a Piece, ends the line.
            var hits = Physics.RaycastAll(at, direction / range, range, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
            var passed = new List<string>();
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                var p = hit.collider.GetComponentInParent<Piece>();
                if (p == null) return "stops at " + Named(hit, goal) + " (no piece)";
                var atTheGoal = Utils.DistanceXZ(p.transform.position, goal) <= 0.5f;
                if (!Walls.IsStructure(p) || atTheGoal) { passed.Add(Named(hit, goal) + (atTheGoal ? " (the goal's own)" : " (not structure)")); continue; }
                return "stops at " + Named(hit, goal) + (passed.Count > 0 ? ", past " + string.Join(", ", passed) : "");
            }
            return passed.Count > 0 ? "passes " + string.Join(", ", passed) : "nothing on the line";
        }

        private static string Named(RaycastHit hit, Vector3 goal)
        {
            var piece = hit.collider.GetComponentInParent<Piece>();
            // A hit without a Piece is named by its collider's root object instead.
            var body = piece != null ? piece.transform : hit.collider.transform.root;
            return $"{Utils.GetPrefabName(body.gameObject)} {hit.distance:0.00} m along, its pivot {Utils.DistanceXZ(body.position, goal):0.00} m from the goal";
        }

        /// <summary>How much of an item a building's storage holds, or 0.</summary>
        internal static int StoredCount(ColonyBuilding building, string item)
        {
            // 0 when the building or its storage is missing, or when the item has no entry in
            // Contents.
            if (building == null || building.Storage == null || !building.Storage.Contents().TryGetValue(item, out var count)) return 0;
            return count;
        }
    }
}
