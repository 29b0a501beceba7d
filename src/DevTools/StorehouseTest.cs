/*
 * Runs a chain of in-game checks on storehouses as a Unity coroutine, driven frame by frame. Run
 * sets up the scene: god mode, a pinned time of day, newcomers walking in switched off and nearby
 * monsters cleared. It then founds a Town Hall, adds a Builder's Hut and a storehouse, and checks
 * placement, chests inside, builders' and hungry settlers' use of the store, take-down and
 * upgrade. It then yields into Couriers for the courier checks. Every result goes through Check,
 * which tallies the static pass and fail counters and logs a line. A finally block restores the
 * settings, removes spawned chests, wipes nearby colonies and reports the totals.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;

/// <summary>
/// In-game checks of storehouses and their couriers: placing one, the chests inside it, taking it down,
/// upgrading it and what its couriers carry.
/// </summary>
internal static class StorehouseTest
{
    /// <summary>
    /// Pass and fail tallies for one run. Run resets them at its start, only Check raises them, and
    /// the finally block reports them, so two runs going at once would mix their totals.
    /// </summary>
    private static int s_pass;
    private static int s_fail;
    /// <summary>
    /// Used only by the last-but-two courier check: the largest distance a courier stood from its
    /// target chest must be above 0 and at most this value.
    /// </summary>
    private const float HandReach = 4.5f; // how far a courier may stand from the chest it puts into

    /// <summary>
    /// Nested IEnumerators yielded here (Finish, Climb, Couriers) run to completion before the next
    /// step, because Unity runs a yielded IEnumerator as a nested coroutine.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        // Resets the tallies so the closing message counts only this run's checks.
        s_pass = s_fail = 0;
        Log.Event("vc_storehousetest: starting");
        // God mode is switched on only if it is off. The finally block does not switch it back.
        if (!player.InGodMode())
        {
            player.SetGodMode(true);
        }
        // Pins the time of day to a fixed value for the whole run. The finally block clears
        // m_debugTimeOfDay to release it but leaves m_debugTime as set.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.4f;
        var origin = player.transform.position;
        var forward = player.transform.forward;
        var right = player.transform.right;
        // Drops the vertical parts so offsets run along the ground even when the player looks up
        // or down. Normalize restores unit length, e.g. forward (0, -0.6, 0.8) becomes (0, 0, 0.8)
        // and then (0, 0, 1).
        forward.y = right.y = 0f;
        forward.Normalize();
        right.Normalize();
        // One rotation built from the flattened forward, so every piece placed below faces the
        // same way.
        var facing = Quaternion.LookRotation(forward);
        // Collects every chest spawned through PlaceChest so the finally block can remove them,
        // whichever check the run stops at.
        var made = new List<GameObject>();
        // Saved here and written back in finally, so the setting survives an early yield break or
        // an exception.
        var oldWalkIn = ColonyConfig.NewcomersWalkIn.Value;
        try
        {
            ColonyConfig.NewcomersWalkIn.Value = false;
            // Clears monsters within 80 m of where the player stood.
            DevHelpers.ClearMonsters(origin, 80f, true);

            // The Town Hall goes 8 m ahead of the player. The other buildings are placed relative
            // to its final position.
            var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, facing, player.GetPlayerID(), 0f);
            DevHelpers.KeepNothing(hall);
            var townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Polls every 0.5 s for up to 20 s. The loop stops at once if the hall has no
            // TownHallModule.
            for (float t = 0f; townHall != null && !townHall.Founded && t < 20f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // Without a founded hall nothing after this can work, so one failing check is logged
            // and the coroutine ends. A yield break inside try still runs the finally block.
            if (hall == null || townHall == null || !townHall.Founded)
            {
                Check($"A Town Hall is founded (hall {hall != null})", false);
                yield break;
            }
            // Three sites 16 m from the hall: ahead for the storehouse, to the right for the
            // Builder's Hut, and to the left for a storehouse that should be refused.
            var colony = hall.ColonyId;
            var hallAt = hall.transform.position;
            var store = OnGround(hallAt + forward * 16f);
            var hut = OnGround(hallAt + right * 16f);
            var farSite = OnGround(hallAt - right * 16f);

            // Where a storehouse may go: only with a Builder's Hut, and only one per colony.
            var verdict = DevHelpers.Judge(BuildingTypes.Storehouse, store, facing);
            // The hut is placed after the first verdict is taken, so the two verdicts at the same
            // spot differ only by the hut.
            var builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, hut, facing, player.GetPlayerID(), 0f);
            // Waits up to 15 s for the hut's ColonyId to match the hall's, i.e. for it to join the
            // colony, before judging again.
            for (float t = 0f; builderHut != null && builderHut.ColonyId != hall.ColonyId && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var withHut = DevHelpers.Judge(BuildingTypes.Storehouse, store, facing);
            var storehouse = DevHelpers.Place(BuildingTypes.Storehouse.PrefabName, store, facing, player.GetPlayerID(), PlacementOffset.StartFor(BuildingTypes.Storehouse.PrefabName, 0f));
            for (float t = 0f; storehouse != null && storehouse.ColonyId != hall.ColonyId && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // Auto-hire is turned off so no courier is hired until Couriers calls RequestHire on
            // purpose.
            storehouse?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
            // Judged after the first storehouse has joined the colony, so a second one at farSite
            // is expected to be refused with OnlyOneStorehouse.
            var farthSite = DevHelpers.Judge(BuildingTypes.Storehouse, farSite, facing);
            // All three verdicts must exist and match. A null verdict fails the check, and the
            // message shows it as empty.
            Check(
                $"A storehouse needs a Builder's Hut, and a colony has one (no Builder's Hut: {verdict?.Red}; with one: {withHut?.Red}; a second: {farthSite?.Red})",
                verdict != null && verdict.Red == RedReason.NeedsBuilderHut
                && withHut != null && withHut.Red == RedReason.None
                && farthSite != null && farthSite.Red == RedReason.OnlyOneStorehouse);
            // The rest of Run needs the storehouse's StorehouseModule, so a missing one ends the
            // run with a failure.
            if (storehouse == null || storehouse.Storehouse == null)
            {
                Check("A storehouse is placed with its store", false);
                yield break;
            }

            // Finish waits for the construction order, completes it at once and waits for the
            // build to stand.
            yield return Finish(storehouse);
            var storehouseModule = storehouse.Storehouse;
            var site = storehouse.GetComponent<ConstructionModule>();
            // The room's footprint and the storehouse's base height serve as the floor for every
            // chest placed inside.
            var room = site.RoomFootprint;
            var floor = storehouse.transform.position.y;

            // First walk: a settler goes from outside the door to the storehouse's own centre.
            yield return Climb(storehouse, site, storehouse.transform.position, "its own chest");

            // Which chests join the store: a plain one inside does, a personal one or one outside doesn't.
            var clearCorner = new Vector3(room.Centre.X, floor, room.Centre.Z);
            // A point 1.5 m beyond the room's half-width along its X axis, i.e. just outside the
            // wall. Its height is taken from the ground, not the floor.
            var beside = CoreVectors.U(room.ToWorld(room.HalfX + 1.5f, 0f));
            beside.y = ZoneSystem.instance.GetGroundHeight(beside);
            // Waits of 6 s leave time for the storehouse to take in new or removed chests before
            // counting.
            yield return new WaitForSeconds(6f);
            var chestsBefore = storehouse.Stores.Count;
            // Three chests: a plain one 0.6 m ahead of the room centre, a personal one 0.6 m
            // behind it, and a plain one outside.
            var piled = PlaceChest("piece_chest_wood", clearCorner + forward * 0.6f, facing, made);
            var privateChest = PlaceChest("piece_chest_private", clearCorner - forward * 0.6f, facing, made);
            var loose = PlaceChest("piece_chest_wood", beside, facing, made);
            yield return new WaitForSeconds(6f);
            var inStore = piled != null ? piled.GetComponent<StorageModule>() : null;
            // True only when the plain chest has a StorageModule and the storehouse lists that
            // module among its chests.
            var whereIs = inStore != null && storehouseModule.Chests.Contains(inStore);
            var privateStays = privateChest != null && storehouseModule.Chests.Any(c => c != null && c.gameObject == privateChest);
            var looseStays = loose != null && storehouseModule.Chests.Any(c => c != null && c.gameObject == loose);
            // Passes only if exactly one chest was added to the stores (chestsBefore + 1), the
            // inside plain chest is listed and not Busy to Claim, and neither the personal nor the
            // outside chest is listed.
            Check(
                $"A plain chest inside joins the store with a hand-over, a personal one or one outside doesn't (inside {whereIs}, " +
                $"hand-over {inStore != null && inStore.Claim() != StorageModule.Access.Busy}, personal {privateStays}, outside {looseStays}, " +
                $"{storehouse.Stores.Count} chests in its stores, {chestsBefore} before)",
                whereIs && inStore.Claim() != StorageModule.Access.Busy && !privateStays && !looseStays && storehouse.Stores.Count == chestsBefore + 1);

            // A chest taken apart leaves the store at once.
            var destroyError = false;
            // Removes the plain chest and waits only one frame, so the count below shows the store
            // right away, before any later scan.
            Remove(piled);
            yield return null;
            var afterCount = 0;
            // Only the count sits in the try. C# forbids yield return inside a try that has a
            // catch, so the waits stay outside it. An exception is turned into a failed check
            // instead of stopping the coroutine.
            try
            {
                // Destroyed Unity objects compare equal to null, so a chest destroyed but still
                // listed is left out of this count.
                afterCount = storehouse.Stores.Count(s => s != null);
            }
            catch (System.Exception e)
            {
                destroyError = true;
                Log.Warn($"vc_storehousetest: Stores after a chest broke: {e}");
            }
            yield return new WaitForSeconds(6f);
            // The count is taken again after a scan. Both counts must equal chestsBefore, and no
            // entry may be null.
            var afterScan = storehouse.Stores.Count;
            Check(
                $"A chest broken inside leaves the store at once, with no error (stores right after {afterCount}, after a scan {afterScan}, error {destroyError})",
                !destroyError && afterCount == chestsBefore && afterScan == chestsBefore && storehouse.Stores.All(s => s != null));

            // Builders count wood put in a chest inside.
            var added = PlaceChest("piece_chest_wood", ClearSpot(site, room, floor, facing, clearCorner + forward * 0.6f), facing, made);
            yield return new WaitForSeconds(6f);
            var insideModule = added != null ? added.GetComponent<StorageModule>() : null;
            // The inventory of this inside chest is reused by later checks. The null-conditional
            // calls below skip them quietly if the chest could not be spawned.
            var insideStore = added != null ? added.GetComponent<Container>().GetInventory() : null;
            // Wood is counted through the builders' own view of the colony's stores before and
            // after adding 30. The difference must be exactly 30.
            var before = Count(BuilderTools.StoresForBuilders(hall.ColonyId, hallAt, null), "Wood");
            insideStore?.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            var after = Count(BuilderTools.StoresForBuilders(hall.ColonyId, hallAt, null), "Wood");
            Check(
                $"The builder counts 30 Wood put in a chest inside the storehouse (in the store {insideModule != null && storehouseModule.Chests.Contains(insideModule)}, " +
                $"wood {before} -> {after})",
                insideModule != null && storehouseModule.Chests.Contains(insideModule) && after - before == 30);

            // The storehouse's own chest is filled with stone, so a full worker's load must go into a chest inside.
            var storeInventory = storehouse.GetComponent<Container>().GetInventory();
            var stone = ObjectDB.instance.GetItemPrefab("Stone");
            // Adds stone in lots of 50 until no slot is empty. The cap of 200 rounds ends the loop
            // even if a round adds nothing.
            for (var i = 0; storeInventory.HaveEmptySlot() && i < 200; i++)
            {
                storeInventory.AddItem(stone, 50);
            }

            // The colony's settlers. The first stands in as the carrier here, the second as the
            // eater below.
            var settlers = Citizen.All.Where(c => c != null && c.ColonyId == colony).ToList();
            var lumberjack = settlers.FirstOrDefault();
            var choice = new FullChestRun();
            if (lumberjack != null)
            {
                var ai = lumberjack.GetComponent<CitizenAI>();
                // Pausing the AI for 20 s lets FullChestRun drive this settler alone while its
                // Tick is called below.
                ai?.PauseForTest(20f);
                // Puts the settler 1.2 m from the storehouse centre toward the room centre, 0.1 m
                // above the floor. The Rigidbody is moved too, so physics starts from the same
                // spot.
                var by = storehouse.transform.position + (clearCorner - storehouse.transform.position).normalized * 1.2f;
                by.y = floor + 0.1f;
                lumberjack.transform.position = by;
                var body = lumberjack.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = by;
                }
                yield return new WaitForSeconds(0.5f);
                // With 5 Resin in hand, Choose picks a destination. Its To is captured at once,
                // before the ticks move the load.
                lumberjack.Carry.Add("Resin", 5);
                choice.Choose(lumberjack, null, null);
                var toStore = choice.To;
                // Ticks once per frame for up to 10 s of frame time, or until the run ends.
                for (var t = 0f; choice.Active && t < 10f; t += Time.deltaTime)
                {
                    choice.Tick(lumberjack, ai, null, null, "$vc_status_delivering_full");
                    yield return null;
                }
                // Sums Resin over every chest inside. Passes when the destination was the
                // storehouse's Id, all 5 went inside and none is left in hand.
                var wentInside = storehouseModule.Chests.Sum(c => CountIn(c.GetComponent<Container>().GetInventory(), "Resin"));
                var stillCarried = lumberjack.Carry.Count("Resin");
                var distance = Utils.DistanceXZ(lumberjack.transform.position, storehouse.transform.position);
                Check(
                    "A full worker takes the load to the storehouse before the Town Hall, into a chest inside when its own is full (chose '" + toStore + "', " +
                    $"the storehouse '{storehouse.Id}', {distance:0.0} m from its chest, resin inside {wentInside}, left in hand {stillCarried})",
                    toStore == storehouse.Id && wentInside == 5 && stillCarried == 0);
            }
            else
            {
                Check("A full worker's load (no settler to test with)", false);
            }
            storeInventory.RemoveAll();

            // A hungry settler finds the only food in a chest inside the storehouse.
            foreach (var building in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == hall.ColonyId && b.Storage != null))
            {
                var inventory = building.GetComponent<Container>().GetInventory();
                foreach (var item in inventory.GetAllItems().Where(i => FoodItems.Value(i.m_dropPrefab != null ? i.m_dropPrefab.name : "") > 0f).ToList())
                {
                    inventory.RemoveItem(item);
                }
            }
            insideStore?.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
            // The second settler if there is one, otherwise the same settler as before.
            var eater = settlers.Count > 1 ? settlers[1] : lumberjack;
            var today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            if (eater != null)
            {
                // Clears the settler's meal record and marks a missed meal, then polls every 0.5 s
                // for up to 150 s until the last meal day becomes today.
                eater.ForgetMealsForTest();
                eater.MissMealForTest();
                for (float t = 0f; t < 150f && eater.Record.LastMealDay != today; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            // Exactly one Raspberry must be eaten: 3 go in and 2 must be left.
            var raspberriesLeft = CountIn(insideStore, "Raspberry");
            Check(
                $"A hungry settler eats from the store when the only food lies in a chest inside it ({eater?.CitizenName}: meal day {eater?.Record.LastMealDay} " +
                $"of {today}, ate {eater?.LastMeal}, raspberries inside 3 -> {raspberriesLeft})",
                eater != null && eater.Record.LastMealDay == today && eater.LastMeal == "Raspberry" && raspberriesLeft == 2);

            // Taking it down waits for the chests inside to be empty.
            var refused = !site.MayTakeDown && site.MayTakeDownOnceEmpty;
            // Fills the localized refusal template with the localized list of what the store
            // holds. The check requires the localized Wood name in the result.
            var refusal = string.Format(Localization.instance.Localize("$vc_takedown_store_full"), Localization.instance.Localize(site.StoreHolds()));
            foreach (var c in storehouseModule.Chests)
            {
                c.GetComponent<Container>().GetInventory().RemoveAll();
            }
            // Read after every chest inside is emptied. It must now be true.
            var allowed = site.MayTakeDown;
            var woodName = Localization.instance.Localize("$item_wood");
            Check(
                $"Taking a storehouse down waits for its chests inside to be empty (refused {refused}, '{refusal}', then allowed {allowed})",
                refused && refusal.Contains(woodName) && allowed);

            // The colony's Stock tab.
            insideStore?.AddItem(stone, 50);
            insideStore?.AddItem(stone, 50);
            insideStore?.AddItem(stone, 50);
            var lines = ColonyStockTab.Lines(hall.ColonyId);
            var firstLine = lines.Count > 0 ? ColonyStockTab.Line(lines[0]) : "";
            var storehouseName = Localization.instance.Localize(BuildingTypes.Storehouse.NameToken);
            Check(
                $"The Stock tab's first line names the item with the most and where most lies ('{firstLine}', {lines.Count} lines)",
                lines.Count > 0 && lines[0].Item == "Stone" && lines[0].MostAt == storehouseName && firstLine.Contains(storehouseName));
            insideStore?.RemoveAll();

            // The search for chests works with a small buffer too.
            StorehouseModule.ShrinkBufferForTest(8);
            storehouseModule.Rescan();
            var foundWithSmallBuffer = insideModule != null && storehouseModule.Chests.Contains(insideModule);
            StorehouseModule.ShrinkBufferForTest(256);
            storehouseModule.Rescan();
            Check($"A storehouse finds its chests however many pieces stand in it (search buffer of 8: chest found {foundWithSmallBuffer})", foundWithSmallBuffer);
            // Twenty rescans are timed, and the log line gives the average for one.
            var watch = Stopwatch.StartNew();
            for (var i = 0; i < 20; i++)
            {
                storehouseModule.Rescan();
            }
            watch.Stop();
            Log.Event($"vc_storehousetest: one look for its chests takes {watch.Elapsed.TotalMilliseconds / 20d:0.000} ms, every 5 s");

            // A second storehouse doesn't block the first one's upgrade.
            var secondStorehouse = DevHelpers.Place(BuildingTypes.Storehouse.PrefabName, farSite, facing, player.GetPlayerID(), 0f);
            for (float t = 0f; secondStorehouse != null && secondStorehouse.ColonyId != hall.ColonyId && t < 15f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            var preview = site.PreviewUpgrade();
            var blockedBySecond = preview != null && preview.Findings != null && preview.Findings.Red.Contains(RedReason.OnlyOneStorehouse);
            // Removed before the check runs, so it is gone before the first storehouse is upgraded
            // below.
            if (secondStorehouse != null)
            {
                Remove(secondStorehouse.gameObject);
            }
            Check(
                $"A colony's second storehouse doesn't stop the first one's upgrade (second placed {secondStorehouse != null}, its upgrade red " +
                "[" + (preview?.Findings != null ? string.Join(", ", preview.Findings.Red) : "no preview") + "])",
                secondStorehouse != null && preview != null && !blockedBySecond);

            // Ten Stone make the take-down refusable. The refusal counter is read before the
            // request, and after 1 s it must have risen by exactly one with no take-down under
            // way.
            insideStore?.AddItem(stone, 10);
            var refusals = ConstructionModule.StoreFullRefusalsForTest;
            site.RequestTakeDown();
            yield return new WaitForSeconds(1f);
            Check(
                $"A take-down asked for while a chest inside holds something is refused with words (refusals {refusals} -> " +
                $"{ConstructionModule.StoreFullRefusalsForTest}, taking down {site.IsTakingDown})",
                ConstructionModule.StoreFullRefusalsForTest == refusals + 1 && !site.IsTakingDown);

            // A player's chest inside doesn't block the upgrade and keeps its things.
            Remove(loose);
            yield return null;
            var upgrade = site.PreviewUpgrade();
            // Read right after PreviewUpgrade, to show in the message what the survey found in the
            // way.
            var blockers = SiteSurvey.LastBlockersForTest;
            var blocked = upgrade != null && upgrade.Findings != null && upgrade.Findings.Red.Contains(RedReason.OtherBuilding);
            var levelBefore = storehouse.Level;
            site.RequestUpgradeNow();
            // Polls for up to 60 s for the level to change, then waits 3 s more before counting
            // the chest's contents.
            for (float t = 0f; storehouse.Level == levelBefore && t < 60f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            // These are the 10 Stone added before the refused take-down. All 10 must still be
            // there after the upgrade.
            var stoneKept = CountIn(insideStore, "Stone");
            Check(
                $"A player's chest inside doesn't block the storehouse's upgrade and keeps its things (blocked {blocked}: [{blockers}], " +
                $"level {levelBefore} -> {storehouse.Level}, chest standing {added != null}, personal one standing {privateChest != null}, stone in it {stoneKept} of 10)",
                !blocked && storehouse.Level == levelBefore + 1 && added != null && privateChest != null && stoneKept == 10);
            insideStore?.RemoveAll();

            // Couriers runs inside the try, so the cleanup in finally also follows the courier
            // checks.
            yield return Couriers(player, hall, storehouse, room, floor, facing, forward, right, made);
        }
        finally
        {
            ColonyConfig.NewcomersWalkIn.Value = oldWalkIn;
            EnvMan.instance.m_debugTimeOfDay = false;
            // Chests already destroyed during the run compare equal to null and are skipped.
            foreach (var piece in made)
            {
                if (piece != null)
                {
                    Remove(piece);
                }
            }
            // Wipes colonies within 60 m of the starting point and logs what WipeColonies reports.
            Log.Event("vc_storehousetest: removed what it made: " + DevHelpers.WipeColonies(origin, 60f));
            Log.Event($"vc_storehousetest: done — {s_pass} passed, {s_fail} failed");
            // The tally is also shown on screen, but only when a local player exists.
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"vc_storehousetest: {s_pass} passed, {s_fail} failed");
            }
        }
    }

    /// <summary>
    /// Continues on the same Town Hall and storehouse. The storehouse gets one courier, and each
    /// later step sets up stock, waits through Watch or fixed delays, then checks the result. The
    /// local functions at the end share dispatch, hall, store, courier and everFromHall with the
    /// body, so Watch and the builder loop can record any planned task that takes from the hall.
    /// Many steps begin with Empty(store) so that leftovers from one step don't satisfy or block
    /// the next. If no courier is hired, the method ends after its first check.
    /// </summary>
    private static IEnumerator Couriers(Player player, ColonyBuilding hall, ColonyBuilding store, Footprint room, float floor, Quaternion facing, Vector3 forward, Vector3 right, List<GameObject> made)
    {
        var worker = store.GetComponent<WorkerModule>();
        var dispatch = store.GetComponent<CourierDispatch>();
        var storehouse = store.Storehouse;
        var site = store.GetComponent<ConstructionModule>();
        var colony = hall.ColonyId;
        var hallAt = hall.transform.position;
        // Set to true by Watch and by the builder's-order loop whenever a planned task has the
        // hall as its source. Only the "never take from the Town Hall" check reads it.
        var everFromHall = false;
        // Empties every store of every colony building, so goods from Run don't feed the courier
        // checks.
        foreach (var building in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony))
        {
            foreach (var s in building.Stores)
            {
                s.GetComponent<Container>().GetInventory().RemoveAll();
            }
        }

        // One courier is hired, and free time stops carrying once there is one.
        var freeTimeBefore = CourierRules.FreeTimeCarries(FreeTimeRoutine.HasCourier(colony));
        // Capacity is read before any upgrade and must be 1.
        var places = worker.Capacity;
        worker.RequestHire();
        Citizen courier = null;
        for (float t = 0f; courier == null && t < 15f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            // Only a worker in the Loaded state counts as hired. Polls every 0.5 s for up to 15 s.
            if (worker.FindWorker(out var hired, out _) == WorkerModule.WorkerState.Loaded)
            {
                courier = hired;
            }
        }
        var freeTimeAfter = CourierRules.FreeTimeCarries(FreeTimeRoutine.HasCourier(colony));
        Check(
            $"A level-{store.Level} storehouse hires one courier, and free time stops carrying once it has one (places {places}, hired " +
            $"{courier?.CitizenName ?? "nobody"}, free time carries before {freeTimeBefore}, after {freeTimeAfter})",
            places == 1 && courier != null && freeTimeBefore && !freeTimeAfter);
        // Every later step needs the courier, so the method ends here. Run's finally still cleans
        // up.
        if (courier == null)
        {
            yield break;
        }

        // Food for newcomers at the Town Hall.
        StockTab.SetForTest(hall, "*food", 10);
        storehouse.Chests.First().GetComponent<Container>().GetInventory().AddItem(ItemPrefab("Raspberry"), 20);
        var taskSaved = false;
        // Waits up to 150 s for 10 food in the hall. It also notes whether the dispatcher ever
        // held a task for this courier while it worked.
        for (float t = 0f; t < 150f && FoodIn(hall) < 10; t += 0.5f)
        {
            if (dispatch.TaskFor(courier.Id) != null)
            {
                taskSaved = true;
            }
            yield return new WaitForSeconds(0.5f);
        }
        Check(
            $"A courier fills the Town Hall's food for newcomers from the storehouse (food in the hall {FoodIn(hall)} of 10, its task saved " +
            $"on the storehouse {taskSaved})",
            FoodIn(hall) >= 10 && taskSaved);

        // A lumberjack's surplus is picked up.
        var lumber = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, OnGround(hallAt - forward * 16f), facing, player.GetPlayerID(), 0f);
        for (float t = 0f; lumber != null && lumber.ColonyId != colony && t < 15f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        lumber?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        DevHelpers.KeepNothing(lumber);
        if (lumber != null)
        {
            // All 60 Feathers must leave the hut and reach the storehouse's stores. Watch stops
            // early once 60 are stored.
            Add(lumber.Storage.GetComponent<Container>().GetInventory(), "Feathers", 60);
        }
        yield return Watch(150f, () => InStore("Feathers") == 60);
        Check(
            $"A courier picks up a lumberjack's surplus (feathers in the hut 60 -> {Count(lumber, "Feathers")}, in the storehouse {InStore("Feathers")})",
            lumber != null && Count(lumber, "Feathers") == 0 && InStore("Feathers") == 60);

        // A Farm keeps the seed its fields need.
        var farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, OnGround(hallAt + right * 16f - forward * 16f), facing, player.GetPlayerID(), 0f);
        for (float t = 0f; farm != null && farm.ColonyId != colony && t < 15f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        farm?.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);
        DevHelpers.KeepNothing(farm);
        // The first crop that is not a bush and has a seed name.
        var crop = CropList.Crops.FirstOrDefault(c => !c.IsBush && c.Seed.Length > 0);
        var field = farm != null && crop != null ? DevHelpers.PlaceField(farm, farm.transform.position + farm.transform.forward * 9f, 5, crop.Piece) : null;
        yield return new WaitForSeconds(2f);
        // Reads the Farm's working stock for that seed 2 s after the field is placed, or 0 if none
        // is listed. The check requires it to be above 0.
        var working = farm != null && crop != null && farm.Storage.Working != null && farm.Storage.Working.TryGetValue(crop.Seed, out var inWork) ? inWork : 0;
        if (farm != null)
        {
            // Adds 40 seeds above the working stock, and exactly the working stock must remain.
            // E.g. with a working stock of 10, 50 go in and 10 must be left. CarrotSeeds are used
            // only when no crop was found, and the check fails then anyway.
            Add(farm.Storage.GetComponent<Container>().GetInventory(), crop != null ? crop.Seed : "CarrotSeeds", working + 40);
        }
        yield return Watch(150f, () => crop != null && Count(farm, crop.Seed) <= working);
        Check(
            $"A courier leaves a Farm the seed its fields need ({crop?.Seed}: working stock {working}, in the Farm {working + 40} -> " +
            $"{(crop != null ? Count(farm, crop.Seed) : -1)}, field {field != null})",
            crop != null && field != null && working > 0 && Count(farm, crop.Seed) == working);

        // The drop-off: kept goods go where they are kept, the rest into the store, gear stays.
        StockTab.SetForTest(lumber, "Resin", 5);
        var dropOff = store.GetComponent<Container>().GetInventory();
        dropOff.AddItem(ItemPrefab("Resin"), 12);
        dropOff.AddItem(ItemPrefab("SwordBronze"), 1);
        yield return Watch(150f, () => Count(lumber, "Resin") >= 5 && Count(store, "Resin") == 0);
        Check(
            "The drop-off: kept Resin goes to the hut short of it and the rest into the store, a sword stays (resin at the Lumberjack's " +
            $"{Count(lumber, "Resin")} of 5, left in the drop-off {Count(store, "Resin")}, in the chests inside {InStore("Resin") - Count(store, "Resin")}, " +
            $"sword {Count(store, "SwordBronze")})",
            Count(lumber, "Resin") >= 5 && Count(store, "Resin") == 0 && Count(store, "SwordBronze") == 1);

        // The builder's order gets its wood, and nothing is taken from the Town Hall.
        Add(storehouse.Chests.First().GetComponent<Container>().GetInventory(), "Wood", 100);
        // Found by TypeId among the colony's buildings. The loop ends as soon as any Wood is seen
        // there, keeping the largest amount seen.
        var builderHut = ColonyBuilding.All.FirstOrDefault(b => b != null && b.IsValid && b.ColonyId == colony && b.TypeId == "builder_hut");
        var mostWood = 0;
        for (float t = 0f; t < 150f && mostWood == 0; t += 0.5f)
        {
            if (dispatch.PlanForTest.Any(task => task.From == hall.Id))
            {
                everFromHall = true;
            }
            mostWood = Mathf.Max(mostWood, Count(builderHut, "Wood"));
            yield return new WaitForSeconds(0.5f);
        }
        Check(
            $"A courier brings the builder's order its Wood from the storehouse (most Wood seen in the Builder's Hut {mostWood})",
            builderHut != null && mostWood > 0);
        // Sixty Wood in the hall, then 15 s of watching with a condition that is never true. This
        // only gives the planner time to plan a task from the hall, if it would.
        Add(hall.Storage.GetComponent<Container>().GetInventory(), "Wood", 60);
        yield return Watch(15f, () => false);
        Check(
            $"Couriers never take from the Town Hall (a task from it in any plan: {everFromHall}, wood in the hall {Count(hall, "Wood")})",
            !everFromHall);

        // A delivery whose target goes away comes back to the storehouse.
        StockTab.SetForTest(lumber, "Stone", 20);
        storehouse.Chests.First().GetComponent<Container>().GetInventory().AddItem(ItemPrefab("Stone"), 40);
        for (float t = 0f; lumber != null && t < 120f; t += 0.25f)
        {
            if (CourierJobOf()?.TaskForTest?.To == lumber.Id && courier.Carry.Count("Stone") > 0)
            {
                break;
            }
            yield return new WaitForSeconds(0.25f);
        }
        var carried = courier.Carry.Count("Stone");
        var carrying = carried > 0;
        var storedBefore = InStore("Stone");
        // Compared by inequality later, so any change to the last failed task counts as a new
        // failure.
        var lastFailed = CourierJob.LastFailedForTest;
        if (lumber != null)
        {
            // The target is destroyed while the courier carries Stone for it.
            Remove(lumber.gameObject);
        }
        // Waits up to 90 s for the courier's hands to empty. The store must then hold exactly the
        // carried amount more than before.
        for (float t = 0f; t < 90f && courier.Carry.Count("Stone") > 0; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        Check(
            $"A courier whose target goes mid-delivery takes the load back to the storehouse (carrying {carrying}, in hand now " +
            $"{courier.Carry.Count("Stone")}, stone in the storehouse {storedBefore} -> {InStore("Stone")} with {carried} back, task failed {CourierJob.LastFailedForTest != lastFailed})",
            carrying && courier.Carry.Count("Stone") == 0 && InStore("Stone") == storedBefore + carried && CourierJob.LastFailedForTest != lastFailed);

        // Upgraded, the storehouse has a second courier's place and sorts its store.
        var levelBefore = store.Level;
        // Upgrades at once and polls up to 60 s for the level to change, then waits 6 s so the
        // larger room's chests are taken in.
        site.RequestUpgradeNow();
        for (float t = 0f; store.Level == levelBefore && t < 60f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(6f);
        // The chest farthest from the storehouse centre, measured on the ground plane, is the
        // climb target.
        var farthest = storehouse.Chests.OrderByDescending(c => Utils.DistanceXZ(c.transform.position, store.transform.position)).FirstOrDefault();
        if (farthest != null)
        {
            yield return Climb(store, site, farthest.transform.position, "the store room's farthest chest");
        }
        else
        {
            Check("A settler walks to the store room's farthest chest (no chest inside at level 3)", false);
        }
        // The new chest goes on a clear spot at least 1.6 m from the first chest inside.
        var placed = PlaceChest("piece_chest_wood", ClearSpot(site, room, floor, facing, store.transform.position, storehouse.Chests.First().transform.position), facing, made);
        yield return new WaitForSeconds(6f);
        var firstChest = storehouse.Chests.FirstOrDefault();
        var secondChest = placed != null ? placed.GetComponent<StorageModule>() : null;
        // Every chest is emptied, then 30 Stone go into the first and 10 into the second. Sorting
        // must gather all 40 in the first and leave the second empty.
        foreach (var c in storehouse.Chests)
        {
            c.GetComponent<Container>().GetInventory().RemoveAll();
        }
        firstChest?.GetComponent<Container>().GetInventory().AddItem(ItemPrefab("Stone"), 30);
        secondChest?.GetComponent<Container>().GetInventory().AddItem(ItemPrefab("Stone"), 10);
        yield return Watch(150f, () => StoneIn(secondChest) == 0 && StoneIn(firstChest) == 40);
        // Twenty forced replans are timed, and the log line gives the average for one.
        var watch = Stopwatch.StartNew();
        for (var i = 0; i < 20; i++)
        {
            dispatch.ReplanForTest();
        }
        watch.Stop();
        Log.Event($"vc_storehousetest: the couriers' plan takes {watch.Elapsed.TotalMilliseconds / 20d:0.000} ms, every 5 s");
        Check(
            $"A level-3 storehouse has two couriers' places and sorts its store (places {worker.Capacity}, stone {StoneIn(firstChest)} and {StoneIn(secondChest)}, " +
            $"second chest in the store {secondChest != null && storehouse.Chests.Contains(secondChest)})",
            worker.Capacity == 2 && secondChest != null && StoneIn(secondChest) == 0 && StoneIn(firstChest) == 40);

        // The storehouse's own Keep in stock.
        Empty(store);
        StockTab.SetForTest(store, "Raspberry", 5);
        Add(firstChest.GetComponent<Container>().GetInventory(), "Raspberry", 20);
        yield return Watch(150f, () => Count(store, "Raspberry") >= 5);
        Check(
            $"The storehouse's own Keep in stock is filled from its chests inside (raspberries in its own chest {Count(store, "Raspberry")} of 5)",
            Count(store, "Raspberry") >= 5);
        StockTab.SetForTest(store, "Raspberry", 0);
        Empty(store);

        // A busy chest is waited for.
        var farmChest = farm.GetComponent<Container>();
        var failedBefore = CourierJob.LastFailedForTest;
        Add(farmChest.GetInventory(), "Feathers", 40);
        farmChest.SetInUse(true);
        // Polls every 0.5 s for up to 90 s until the courier's current task has the Farm as its
        // source.
        for (float t = 0f; t < 90f && CourierJobOf()?.TaskForTest?.From != farm.Id; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        var pickupGiven = CourierJobOf()?.TaskForTest?.From == farm.Id;
        yield return new WaitForSeconds(15f);
        var failedWhileBusy = CourierJob.LastFailedForTest != failedBefore;
        farmChest.SetInUse(false);
        yield return Watch(120f, () => InStore("Feathers") == 40);
        Check(
            $"A courier waits at a busy chest instead of giving up (pickup given {pickupGiven}, failed while busy {failedWhileBusy}, " +
            $"feathers in the store after {InStore("Feathers")} of 40)",
            pickupGiven && !failedWhileBusy && InStore("Feathers") == 40);
        // Only the duration of the last take is checked, against 5 ms. LoadAt(store) appears in
        // the message for scale.
        Check(
            $"A courier's take is quick (the last, {CourierJob.LastTakeMsForTest:0.00} ms for up to {CourierJob.LoadAt(store)})",
            CourierJob.LastTakeMsForTest < 5d);

        // Nothing is put into a storehouse being taken down.
        Empty(store);
        Add(farmChest.GetInventory(), "Feathers", 40);
        site.RequestTakeDown();
        yield return new WaitForSeconds(2f);
        var takingDown = site.IsTakingDown;
        var plannedIn = Planned(task => IsPickup(task) || task.Kind == CourierTaskKind.DropOff || task.Kind == CourierTaskKind.Sort);
        site.RequestCancelTakeDown();
        yield return new WaitForSeconds(2f);
        Check(
            $"A storehouse being taken down gets nothing put in it (taking down {takingDown}, pickups, drop-off or sorting planned {plannedIn}, " +
            $"taking down after the cancel {site.IsTakingDown})",
            takingDown && plannedIn == 0 && !site.IsTakingDown);

        // A courier whose store fills puts the load elsewhere.
        for (float t = 0f; t < 120f && courier.Carry.Count("Feathers") == 0; t += 0.25f)
        {
            yield return new WaitForSeconds(0.25f);
        }
        var held = courier.Carry.Count("Feathers") > 0;
        foreach (var c in storehouse.Chests)
        {
            Fill(c.GetComponent<Container>().GetInventory(), "Stone");
        }
        Fill(store.GetComponent<Container>().GetInventory(), "Stone");
        // Passes once the courier's hands are empty within 90 s. The message shows where the
        // Feathers ended up.
        for (float t = 0f; t < 90f && courier.Carry.Total > 0; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        Check(
            $"A courier whose store fills puts the load elsewhere, not kept for good (held {held}, in hand now {courier.Carry.Total}, " +
            $"feathers in the Town Hall {Count(hall, "Feathers")}, in the Farm {Count(farm, "Feathers")})",
            held && courier.Carry.Total == 0);

        // Sorting into a full chest is neither planned nor looped.
        Empty(store);
        Fill(firstChest.GetComponent<Container>().GetInventory(), "Stone");
        Add(secondChest.GetComponent<Container>().GetInventory(), "Stone", 10);
        var tripsBefore = CourierJob.TripsForTest;
        yield return new WaitForSeconds(20f);
        var sorts = Planned(task => task.Kind == CourierTaskKind.Sort);
        Check(
            $"Sorting into a full chest isn't planned or looped (sorts planned {sorts}, trips meanwhile {CourierJob.TripsForTest - tripsBefore})",
            sorts == 0 && CourierJob.TripsForTest == tripsBefore);

        // A full Town Hall gets no delivery.
        Empty(store);
        Add(firstChest.GetComponent<Container>().GetInventory(), "Raspberry", 20);
        // The hall is emptied and then filled with Wood, while Raspberries wait in the store. A
        // forced replan must plan no delivery to the hall.
        var hallInventory = hall.GetComponent<Container>().GetInventory();
        hallInventory.RemoveAll();
        Fill(hallInventory, "Wood");
        var toHall = Planned(task => task.Kind == CourierTaskKind.Deliver && task.To == hall.Id);
        Check(
            $"A full Town Hall gets no delivery it can't take (deliveries to it planned {toHall}, food in it {FoodIn(hall)} of 10 kept)",
            toHall == 0);
        hallInventory.RemoveAll();
        Empty(store);
        farmChest.GetInventory().RemoveAll();

        // The Couriers take the rest switch.
        var switchOnHutOnly = StockTab.ShowsTakeRest(farm) && !StockTab.ShowsTakeRest(hall) && !StockTab.ShowsTakeRest(store);
        // Switched off and given 1 s to apply before 40 Feathers go in. Every 0.5 s for 25 s the
        // tasks from the Farm are added up, and the sum must stay 0.
        farm.Stock.RequestSetTakeRest(false);
        yield return new WaitForSeconds(1f);
        var switchedOff = !farm.Stock.CouriersTakeRest;
        Add(farmChest.GetInventory(), "Feathers", 40);
        var tasksWhileOff = 0;
        for (float t = 0f; t < 25f; t += 0.5f)
        {
            tasksWhileOff += Planned(task => task.From == farm.Id);
            yield return new WaitForSeconds(0.5f);
        }
        // All 40 must stay while the switch is off. Once it is on again, all of them must leave.
        var feathersKept = Count(farm, "Feathers");
        farm.Stock.RequestSetTakeRest(true);
        yield return Watch(150f, () => Count(farm, "Feathers") == 0);
        Check(
            $"With Couriers take the rest off a hut's chest stays as it is, on again its surplus goes (switch on a hut only {switchOnHutOnly}, off {switchedOff}, " +
            $"tasks from it while off {tasksWhileOff}, feathers kept {feathersKept} of 40, after on {Count(farm, "Feathers")})",
            switchOnHutOnly && switchedOff && tasksWhileOff == 0 && feathersKept == 40 && Count(farm, "Feathers") == 0 && farm.Stock.CouriersTakeRest);

        // The Needs tab.
        Empty(store);
        StockTab.SetForTest(farm, "Obsidian", 5);
        StockTab.SetForTest(farm, "Resin", 5);
        Add(firstChest.GetComponent<Container>().GetInventory(), "Resin", 20);
        var needs = dispatch.Needs();
        var obsidianLine = needs.Lines.FirstOrDefault(l => l.Site == farm.Id && l.Item == "Obsidian");
        var resinLine = needs.Lines.FirstOrDefault(l => l.Site == farm.Id && l.Item == "Resin");
        var obsidianText = obsidianLine != null ? NeedsTab.Line(obsidianLine, dispatch) : "";
        var bringText = NeedsTab.Bring(needs.Bring);
        var obsidianBrought = needs.Bring.Any(k => k.Item == "Obsidian" && k.Amount == 5) && bringText.Contains(Localization.instance.Localize("$item_obsidian"));
        yield return Watch(150f, () => Count(farm, "Resin") >= 5);
        var resinLineGone = !dispatch.Needs().Lines.Any(l => l.Site == farm.Id && l.Item == "Resin");
        Check(
            "The Needs tab: nobody has Obsidian, so it is brought ('" + obsidianText + "'; '" + bringText + "'), the store's Resin is fetched " +
            $"(fetched or coming {resinLine?.Waiting + resinLine?.Coming} of 5, at the Farm now {Count(farm, "Resin")}, its line gone {resinLineGone})",
            obsidianLine != null && obsidianLine.Missing == 5 && obsidianBrought && resinLine != null && resinLine.Waiting + resinLine.Coming == 5
            && Count(farm, "Resin") >= 5 && resinLineGone);
        StockTab.SetForTest(farm, "Obsidian", 0);
        StockTab.SetForTest(farm, "Resin", 0);

        // A storehouse with goods inside is emptied by its couriers before it is taken down.
        Empty(store);
        hallInventory.RemoveAll();
        Add(firstChest.GetComponent<Container>().GetInventory(), "Stone", 30);
        Add(secondChest.GetComponent<Container>().GetInventory(), "Wood", 20);
        site.RequestTakeDown();
        yield return new WaitForSeconds(2f);
        var closing = site.IsClosingStore;
        var notAtOnce = !site.IsTakingDown;
        var storeShut = !storehouse.Open;
        var clearing = false;
        // Polls up to 300 s until the take-down starts, noting whether a Clear task was ever the
        // courier's current one.
        for (float t = 0f; t < 300f && !site.IsTakingDown; t += 0.5f)
        {
            if (CourierJobOf()?.TaskForTest?.Kind == CourierTaskKind.Clear)
            {
                clearing = true;
            }
            yield return new WaitForSeconds(0.5f);
        }
        var takenDown = site.IsTakingDown;
        // Stone in the first chest plus Wood in the second. Both must be 0 once the take-down has
        // begun.
        var leftInside = StoneIn(firstChest) + (secondChest != null && secondChest.Contents().TryGetValue("Wood", out var woodLeft) ? woodLeft : 0);
        site.RequestCancelTakeDown();
        yield return new WaitForSeconds(2f);
        Check(
            $"A storehouse with goods inside is emptied by its couriers before it's taken down (closing {closing}, not at once {notAtOnce}, " +
            $"its store shut {storeShut}, a courier clearing {clearing}, then taken down {takenDown}, left inside {leftInside}, stone at the Town Hall " +
            $"{Count(hall, "Stone")}, after the cancel taking down {site.IsTakingDown} closing {site.IsClosingStore})",
            closing && notAtOnce && storeShut && clearing && takenDown && leftInside == 0 && !site.IsTakingDown && !site.IsClosingStore);

        // Gear couriers can't carry is the player's to take out.
        Empty(store);
        firstChest.GetComponent<Container>().GetInventory().AddItem(ItemPrefab("SwordBronze"), 1);
        var storeChoice = site.StoreChoice();
        var refusals = ConstructionModule.StoreFullRefusalsForTest;
        site.RequestTakeDown();
        yield return new WaitForSeconds(1.5f);
        var stayed = !site.IsClosingStore && !site.IsTakingDown;
        var refusedWithWords = ConstructionModule.StoreFullRefusalsForTest == refusals + 1;
        Check(
            $"Gear couriers can't carry is the player's to take out before a take-down (choice {storeChoice}, refused with words {refusedWithWords}, " +
            $"closing {site.IsClosingStore}, taking down {site.IsTakingDown})",
            storeChoice == StoreTakeDown.EmptyItYourself && refusedWithWords && stayed);

        // Like goes with like, and the courier walks to the chest it puts into.
        Empty(store);
        // The last chest in the storehouse's list gets 10 Feathers. The Farm's 40 must all join
        // it, 50 in all, and no Feathers may go to any other chest or the own chest.
        var chests = storehouse.Chests.ToList();
        var farthestChest = chests.LastOrDefault();
        farthestChest?.GetComponent<Container>().GetInventory().AddItem(ItemPrefab("Feathers"), 10);
        farmChest.GetInventory().RemoveAll();
        Add(farmChest.GetInventory(), "Feathers", 40);
        // Reset to 0 before the run and read after. The largest distance the courier stood from a
        // chest it put into must be above 0 and no more than HandReach.
        CourierJob.MaxHandDistanceForTest = 0f;
        yield return Watch(150f, () => Count(farm, "Feathers") == 0 && courier.Carry.Count("Feathers") == 0);
        var reach = CourierJob.MaxHandDistanceForTest;
        var elsewhere = chests.Where(c => c != farthestChest).Sum(c => FeathersIn(c)) + Count(store, "Feathers");
        Check(
            $"Couriers put away like with like: a Farm's Feathers go into the chest already holding them, the farthest of {chests.Count} " +
            $"(in it {FeathersIn(farthestChest)} of 50, in the other chests {elsewhere}, left at the Farm {Count(farm, "Feathers")})",
            chests.Count >= 2 && FeathersIn(farthestChest) == 50 && elsewhere == 0);
        Check(
            $"A courier walks to the chest it puts into (it stood at most {reach:0.0} m from it; reach {HandReach} m)",
            reach > 0f && reach <= HandReach);

        // The courier works on after the storehouse's area unloads and loads again.
        Empty(store);
        var storeId = store.Id;
        var courierAI = courier != null ? courier.GetComponent<CitizenAI>() : null;
        // The courier's AI is paused for 30 s around the unload, then released with a pause of 0.
        courierAI?.PauseForTest(30f);
        yield return new WaitForSeconds(0.5f);
        DevHelpers.UnloadAndReload(store.GetComponent<ZNetView>());
        ColonyBuilding reloaded = null;
        // Polls FindById every 0.5 s for up to 15 s until it returns an object other than the old
        // one, i.e. the building made anew.
        for (float t = 0f; t < 15f && (reloaded == null || reloaded == store); t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            reloaded = ColonyBuilding.FindById(storeId);
        }
        yield return new WaitForSeconds(2f);
        courierAI?.PauseForTest(0f);
        var reloadedChest = reloaded != null && reloaded != store ? reloaded.GetComponent<Container>() : null;
        // Ten Wood in the new instance's own chest must be picked up within 90 s. The courier's
        // status must then not be the unemployed token.
        reloadedChest?.GetInventory().AddItem(ItemPrefab("Wood"), 10);
        for (float t = 0f; t < 90f && reloadedChest != null && Count(reloaded, "Wood") > 0; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        var status = courier != null ? courier.Status : "";
        Check(
            $"A courier works on when its storehouse's area unloads and loads again (made anew {reloaded != null && reloaded != store}, " +
            $"10 Wood dropped off, {(reloadedChest != null ? Count(reloaded, "Wood") : -1)} left there; status '{Localization.instance.Localize(status)}')",
            reloaded != null && reloaded != store && reloadedChest != null && Count(reloaded, "Wood") == 0 && status != "$vc_status_unemployed");

        // The Town Hall's overview says when the storehouse is full.
        var current = reloaded != null ? reloaded : store;
        var inside = current != null && current.Storehouse != null
            ? current.Storehouse.Chests.Where(c => c != null).Select(c => c.GetComponent<Container>().GetInventory()).ToList()
            : new List<Inventory>();
        // Each chest inside is filled with full Stone stacks until no slot is empty, capped at 200
        // rounds.
        var stack = ItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        foreach (var inventory in inside)
        {
            for (var i = 0; i < 200 && inventory.HaveEmptySlot(); i++)
            {
                inventory.AddItem(ItemPrefab("Stone"), stack);
            }
        }
        var hallModule = hall.GetComponent<TownHallModule>();
        // Polls up to 20 s for the overview to report a full storehouse, captures the summary,
        // empties the chests, then polls up to 20 s for the report to go.
        for (float t = 0f; t < 20f && !SaysFull(); t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        var said = SaysFull();
        var summary = HallSummary();
        foreach (var inventory in inside)
        {
            inventory.RemoveAll();
        }
        for (float t = 0f; t < 20f && SaysFull(); t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        var gone = !SaysFull();
        // Besides the two polls, the captured summary must contain the English words "more chests"
        // after localization.
        Check(
            $"The Town Hall's overview says when the storehouse is full, with what to do, and stops once it has room ({inside.Count} chests " +
            $"inside filled: said {said}; emptied: gone {gone}; '{summary.Replace("\n", " | ")}')",
            inside.Count > 0 && said && summary.Contains("more chests") && gone);

        // Sums one item over every store of the captured storehouse, counting 0 where it is
        // absent.
        int InStore(string item)
        {
            return store.Stores.Sum(s => s.Contents().TryGetValue(item, out var amount) ? amount : 0);
        }

        // Waits until done or out of time, noting any planned task that takes from the Town Hall.
        IEnumerator Watch(float seconds, System.Func<bool> done)
        {
            // The condition is tested before each wait, so a condition already met ends the watch
            // without waiting.
            for (float t = 0f; t < seconds && !done(); t += 0.5f)
            {
                if (dispatch.PlanForTest.Any(task => task.From == hall.Id))
                {
                    everFromHall = true;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // Forces a replan first, so the count reflects the present state and not the last periodic
        // plan.
        int Planned(System.Func<CourierTask, bool> what)
        {
            dispatch.ReplanForTest();
            return dispatch.PlanForTest.Count(what);
        }

        // Null when the AI has no current job or the job is not a CourierJob.
        CourierJob CourierJobOf()
        {
            return courier.GetComponent<CitizenAI>()?.JobForTest as CourierJob;
        }

        // An empty summary when the hall has no TownHallModule, so SaysFull is then false.
        string HallSummary()
        {
            return hallModule != null ? Localization.instance.Localize(TownHallWindow.Summary(hallModule)) : "";
        }

        // Matches English text inside the localized summary.
        bool SaysFull()
        {
            return HallSummary().Contains("storehouse is full");
        }
    }

    // A settler climbs to it from the door's landing.
    private static IEnumerator Climb(ColonyBuilding store, ConstructionModule site, Vector3 chest, string what)
    {
        // The first citizen of the storehouse's colony walks. It fails without a settler, an AI or
        // a door.
        var walker = Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == store.ColonyId);
        var ai = walker != null ? walker.GetComponent<CitizenAI>() : null;
        var door = DevHelpers.DoorOf(site);
        if (walker == null || ai == null || door == null)
        {
            Check($"A settler climbs to {what} (settler {walker != null}, door {door != null})", false);
            yield break;
        }
        // The direction from the storehouse centre to the door, flattened. The start is 3 m beyond
        // the door on the ground.
        var outside = door.transform.position - store.transform.position;
        outside.y = 0f;
        var start = door.transform.position + outside.normalized * 3f;
        start.y = ZoneSystem.instance.GetGroundHeight(start);
        var body = walker.GetComponent<Rigidbody>();
        var at = start;
        var endsAway = 0f;
        var endedDown = 0f;
        var through = false;
        // Up to two tries. The second one is logged and waits 10 s, then starts from the same
        // spot.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            if (attempt == 2)
            {
                Log.Event($"vc_storehousetest: the walk to {what} ended outside ({endsAway:0.0} m off, {endedDown:0.00} m below it); again in 10 s");
                yield return new WaitForSeconds(10f);
            }
            walker.transform.position = start;
            if (body != null)
            {
                body.position = start;
            }
            yield return new WaitForSeconds(0.5f);
            // Each walk is given up to 60 s, and the loop below polls for it to finish.
            ai.TestWalk(chest, 60f, false);
            for (var t = 0f; t < 60f && !ai.TestWalkDone; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            at = walker.transform.position;
            endsAway = Utils.DistanceXZ(at, chest);
            endedDown = chest.y - at.y;
            through = ai.NothingBetween(chest);
            // Success means the walk finished within 2.5 m of the chest on the ground plane, less
            // than 1 m below it, with nothing between. E.g. ending 2.0 m away and 0.4 m below
            // passes. Ending above the chest gives a negative endedDown, which also passes.
            if (ai.TestWalkDone && endsAway <= 2.5f && endedDown < 1f && through)
            {
                break;
            }
        }
        Check(
            $"A settler climbs from the door's landing to {what} (got there {ai.TestWalkDone}, {endsAway:0.0} m off, {endedDown:0.00} m below it, " +
            $"nothing between {through})",
            ai.TestWalkDone && endsAway <= 2.5f && endedDown < 1f && through);
    }

    /// <summary>
    /// Adds up the quantities of every stored item with a positive food value. A building without
    /// storage gives 0.
    /// </summary>
    private static int FoodIn(ColonyBuilding b)
    {
        if (b == null || b.Storage == null)
        {
            return 0;
        }
        return b.Storage.Contents().Where(i => FoodItems.Value(i.Key) > 0f).Sum(i => i.Value);
    }

    // A spot on the storehouse floor where a chest is in nobody's way now or after the next upgrade.
    private static Vector3 ClearSpot(ConstructionModule site, Footprint room, float floor, Quaternion facing, Vector3 fallback, Vector3? awayFrom = null)
    {
        // Boxes of the pieces standing now and of those the next level plans. When there is no
        // next plan, the latter list is empty.
        var standing = site.Plan.Where(p => p.IsValid).Select(p => PiecePlacer.PlannedBox(p)).ToList();
        var nextPlan = site.NextLevelPlanForTest();
        var coming = nextPlan != null
            ? nextPlan.Where(p => p.IsValid).Select(p => PiecePlacer.PlannedBox(p)).ToList()
            : new List<PieceBox>();
        // The room shrunk by 0.5 m gives the grid's frame, and a further 0.8 m gives the area a
        // spot must lie in.
        var inner = room.Grow(-0.5f);
        var clear = inner.Grow(-0.8f);
        // A 9 by 9 grid from -2 to 2 in 0.5 m steps, in the shrunk room's own coordinates, row by
        // row. The first spot inside the clear area, at least 1.6 m from awayFrom, not in the way
        // of a standing piece and staying through the upgrade wins.
        for (var z = -2f; z <= 2f; z += 0.5f)
        {
            for (var x = -2f; x <= 2f; x += 0.5f)
            {
                var spot = CoreVectors.U(inner.ToWorld(x, z));
                spot.y = floor;
                if (!clear.Contains(CoreVectors.V(spot)))
                {
                    continue;
                }
                if (awayFrom.HasValue && Utils.DistanceXZ(spot, awayFrom.Value) < 1.6f)
                {
                    continue;
                }
                var box = PiecePlacer.PlannedBox(new PlannedPiece(0, "piece_chest_wood", CoreVectors.V(spot), CoreVectors.Q(facing)));
                if (StorehouseRules.InTheWayOf(box, standing) < 0 && StorehouseRules.ChestStaysThroughUpgrade(box, coming, false))
                {
                    return spot;
                }
            }
        }
        // Falls back to the caller's spot with a warning when none of the 81 spots qualifies.
        Log.Warn("vc_storehousetest: no clear spot inside the storehouse for a chest; the middle it is");
        return fallback;
    }

    private static Vector3 OnGround(Vector3 p)
    {
        // Keeps x and z and takes the ground height there.
        return new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);
    }

    private static int Count(Dictionary<string, int> items, string item)
    {
        return items.TryGetValue(item, out var amount) ? amount : 0;
    }

    /// <summary>
    /// Returns -1 for a missing inventory, so messages tell it apart from an empty one. Items are
    /// matched by drop prefab name.
    /// </summary>
    private static int CountIn(Inventory items, string prefab)
    {
        if (items == null)
        {
            return -1;
        }
        return items.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    }

    private static GameObject PlaceChest(string prefabName, Vector3 at, Quaternion rotation, List<GameObject> made)
    {
        // Unknown prefab names give null, and nothing is added to made.
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            return null;
        }
        // The chest is created with Object.Instantiate and recorded in made for removal at the end
        // of Run.
        var chest = Object.Instantiate(prefab, at, rotation);
        made.Add(chest);
        return chest;
    }

    /// <summary>
    /// Waits up to 15 s for a construction order, completes it at once, then waits up to 40 s for
    /// the building to stand. On a timeout it ends quietly and the caller's checks report the
    /// result.
    /// </summary>
    private static IEnumerator Finish(ColonyBuilding building)
    {
        var site = building != null ? building.GetComponent<ConstructionModule>() : null;
        for (float t = 0f; site != null && site.Order == null && t < 15f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        if (site != null && site.Order != null)
        {
            site.FinishNow();
        }
        for (float t = 0f; site != null && !site.IsBuilt && t < 40f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
    }

    private static void Remove(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        // Ownership is claimed before destroying when the object has a valid ZNetView owned
        // elsewhere. Objects without a ZNetView are destroyed directly.
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner())
        {
            view.ClaimOwnership();
        }
        ZNetScene.instance.Destroy(go);
    }

    private static void Check(string what, bool ok)
    {
        // Each call counts once toward the totals, whatever the message says.
        if (ok)
        {
            s_pass++;
        }
        else
        {
            s_fail++;
        }
        Log.Event("vc_storehousetest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    internal static GameObject ItemPrefab(string name)
    {
        return ObjectDB.instance.GetItemPrefab(name);
    }

    internal static void Add(Inventory into, string name, int count)
    {
        // Splits the count into stacks no larger than the item's maximum stack size, with a floor
        // of 1. E.g. with a maximum of 50, 120 goes in as 50, 50 and 20.
        var maxStack = Mathf.Max(1, ItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        for (var left = count; left > 0; left -= maxStack)
        {
            into.AddItem(ItemPrefab(name), Mathf.Min(maxStack, left));
        }
    }

    internal static int Count(ColonyBuilding b, string item)
    {
        // Reads the building's storage contents and returns 0 for a missing building, storage or
        // item.
        if (b == null || b.Storage == null)
        {
            return 0;
        }
        var contents = b.Storage.Contents();
        return contents.TryGetValue(item, out var amount) ? amount : 0;
    }

    internal static int StoneIn(StorageModule s)
    {
        if (s == null)
        {
            return 0;
        }
        return s.Contents().TryGetValue("Stone", out var amount) ? amount : 0;
    }

    internal static void Empty(ColonyBuilding b)
    {
        // A storehouse's chests inside plus its own storage. Other buildings have only their own
        // storage.
        var chests = b.Storehouse != null
            ? b.Storehouse.Chests.Concat(new[] { b.Storage })
            : new[] { b.Storage };
        foreach (var chest in chests)
        {
            chest.GetComponent<Container>().GetInventory().RemoveAll();
        }
    }

    internal static void Fill(Inventory into, string name)
    {
        // Adds 1000 of the item per round while a slot is empty, capped at 300 rounds, so the loop
        // ends even if nothing more fits.
        for (var t = 0; into.HaveEmptySlot() && t < 300; t++)
        {
            Add(into, name, 1000);
        }
    }

    internal static bool IsPickup(CourierTask t)
    {
        // Ordinary and urgent pickups both count.
        return t.Kind == CourierTaskKind.Pickup || t.Kind == CourierTaskKind.UrgentPickup;
    }

    internal static int FeathersIn(StorageModule s)
    {
        if (s == null)
        {
            return 0;
        }
        return s.Contents().TryGetValue("Feathers", out var amount) ? amount : 0;
    }
}
