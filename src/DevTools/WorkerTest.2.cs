/*
 * Runs a scripted in-game check of colony workers as a Unity coroutine. It founds a Town Hall in
 * front of the player, then puts up and finishes a Farm, a lumberjack's hut, a Builder's Hut and a
 * Forager's Hut, waiting on each step with polling loops that give up after a fixed time. Each
 * scenario reads state from buildings, citizens and hut windows and records a pass or fail through
 * Check, which bumps two static counters and logs a line. The scenarios run in a fixed order
 * because later ones reuse the hall, the Farm, its farmer and its chest. Settings are restored in
 * a finally block, and unless keep is set the citizens, objects and buildings the run added are
 * destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// vc_workertest: a turned Farm and its farmer working a field marker's ground, the
    /// Keep in stock lists, a lumberjack's choice of trees and his wood limit, the
    /// farmer's learning, the hand-over from the bag to a Builder's Hut, and the taking
    /// down of a Forager's Hut.
    /// </summary>
    internal static class WorkerTest
    {
        /// <summary>
        /// Number of passed checks in the current run. Run zeroes it, Check raises it, and the
        /// summary at the end reports it.
        /// </summary>
        private static int s_pass;
        /// <summary>
        /// Number of failed checks in the current run, kept the same way as s_pass.
        /// </summary>
        private static int s_fail;

        /// <summary>
        /// A coroutine, so the caller must drive it, for example with StartCoroutine. Most waits
        /// are real seconds, so a full run takes several minutes. When keep is true, nothing is
        /// cleaned up after the summary.
        /// </summary>
        public static IEnumerator Run(Player player, bool keep)
        {
            // The counters are static, so they are reset here before the first check of the run.
            s_pass = s_fail = 0;
            Log.Event("vc_workertest: starting");
            // God mode is only switched on when it is off. The finally block does not switch it
            // back off.
            if (!player.InGodMode())
                player.SetGodMode(true);
            // Freezes the day cycle at 0.4 of a day for the whole run. The finally block lifts the
            // freeze again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            // Every building and spawn below is placed relative to where the player stands and
            // faces when the run starts.
            Vector3 basePos = player.transform.position;
            Vector3 fwd = player.transform.forward;
            Vector3 right = player.transform.right;
            fwd.y = right.y = 0f; // the player can face the ground when the console opens

            // Ids of the citizens that already exist. Cleanup destroys only the citizens whose ids
            // are missing from this set, which are the ones hired or spawned during the run.
            var before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));
            // Loose objects the run spawns directly, such as markers, trees and a wall. An object
            // destroyed part way through is taken out of this list first, and whatever is left is
            // destroyed at cleanup.
            var mine = new List<GameObject>();
            // Declared outside the try block so the cleanup after it can still reach the hall.
            ColonyBuilding hall = null;
            ColonyBuilding fm1 = null;  // the Farm being turned
            ColonyBuilding lh = null;   // the lumberjack's hut for the tree test
            ColonyBuilding bh = null;   // the Builder's Hut for the hand-over
            ColonyBuilding fh = null;   // the Forager's Hut that is taken down
            // Saved so the finally block can put the player's setting back whatever happens inside
            // the try.
            bool walkInWas = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                // These locals are declared before the lambdas below and assigned later. The
                // lambdas capture the variables themselves, so each call sees the current value.
                Citizen farmer = null;
                CitizenAI ai = null;
                FieldMarker marker = null;
                StorageModule hallStore = null;
                Citizen lumberjack = null;
                Dictionary<string, int> needs = null;
                Vector3 foragerSpot = Vector3.zero;
                HashSet<ItemDrop> dropsBefore = null;
                HashSet<string> materials = null;

                // Looks up the farmer's current job on every call, so it always reflects what the
                // AI is doing now. It returns null when there is no AI yet or when the job is not
                // a FarmerJob.
                Func<FarmerJob> farmJob = () => ai != null ? ai.JobForTest as FarmerJob : null;
                // True when some carrot sapling stands on one of the marker's plots. It rescans
                // every plant in the world on each call and converts Unity vectors with
                // CoreVectors.V before the plot test.
                Func<bool> carrotsPlanted = () => marker != null && WorldScan.Plants().Any(pl =>
                    pl != null && Utils.GetPrefabName(pl.gameObject) == "sapling_carrot"
                    && FieldPlots.OnPlot(CoreVectors.V(pl.transform.position),
                        marker.PlotPositions().Select(p => CoreVectors.V(p))));
                // Reads hallStore. It can only be called once hallStore has been set in the
                // raspberry section further down.
                Func<int> hallFood = () => FoodItems.Count(hallStore.Contents());
                // Resin currently held in the Town Hall's storage, with 0 when none is listed.
                // Like hallFood, it needs hallStore to be set.
                Func<int> hallResin = () =>
                    hallStore.Contents().TryGetValue("Resin", out int resinHeld) ? resinHeld : 0;
                // Returns null when there is no lumberjack, when he has no CitizenAI, or when his
                // job is not a LumberjackJob.
                Func<LumberjackJob> lumberjackJob = () => lumberjack != null
                    ? lumberjack.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob : null;

                // Switched off for the run. The saved value comes back in the finally block.
                ColonyConfig.NewcomersWalkIn.Value = false;
                // The Town Hall is placed 8 m ahead. The loop then polls every 0.5 s, for up to 20
                // s, until the hall reports itself founded. If the hall or its module is missing,
                // the loop does not wait at all.
                hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName,
                    basePos + fwd * 8f, Quaternion.identity, player.GetPlayerID());
                TownHallModule hallModule = hall != null ? hall.GetComponent<TownHallModule>() : null;
                for (float t = 0f; hallModule != null && !hallModule.Founded && t < 20f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);

                // ---- A Farm turned near a settler ---------------------------------------
                Vector3 farmPos = basePos + fwd * 22f;
                // The Farm is placed 22 m ahead and turned 37° about the vertical axis. The door
                // check further down relies on this angle.
                fm1 = DevHelpers.Place(BuildingTypes.Farm.PrefabName,
                    farmPos, Quaternion.Euler(0f, 37f, 0f), player.GetPlayerID());
                // Building a placed hut takes three steps in this order: wait up to 15 s for its
                // construction order to exist, finish that order at once, then wait up to 40 s for
                // IsBuilt. FinishNow needs an order, so it is only called once one exists.
                ConstructionModule build1 = fm1 != null
                    ? fm1.GetComponent<ConstructionModule>() : null;
                for (float t = 0f; build1 != null && build1.Order == null && t < 15f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (build1 != null && build1.Order != null)
                    build1.FinishNow();
                for (float t = 0f; build1 != null && !build1.IsBuilt && t < 40f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);

                farmer = null;
                // Polls the Farm's roster every 0.5 s for up to 30 s. Only the Loaded state
                // counts, and in that state the hired citizen comes back through the out
                // parameter.
                WorkerModule workers1 = fm1 != null ? fm1.GetComponent<WorkerModule>() : null;
                for (float t = 0f; workers1 != null && farmer == null && t < 30f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (workers1.FindWorker(out Citizen hired,
                            out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                        farmer = hired;
                }
                // If there is no Farm or no farmer, one failed check is logged and the coroutine
                // ends. The finally block still runs, but the summary and the cleanup after the
                // try block do not.
                if (fm1 == null || farmer == null)
                {
                    Check($"A turned Farm is put up and hires a farmer (Farm {fm1 != null}, " +
                          $"farmer {farmer != null})", false);
                    yield break;
                }
                // A cultivator and 30 carrot seeds go into the Farm's chest. The farmer's planting
                // below takes its seeds from this chest, and later sections reuse the same chest.
                var farmChest = fm1.GetComponent<Container>().GetInventory();
                farmChest.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
                farmChest.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 30);
                ai = farmer.GetComponent<CitizenAI>();
                FieldsModule fields = fm1.GetComponent<FieldsModule>();
                // Waits up to 30 s for the farmer's raw status key to contain vc_a_field. That is
                // the status the next check expects from a Farm that has no field.
                for (float t = 0f; !(farmer.Status ?? "").Contains("vc_a_field") && t < 30f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // A Farm with no field doesn't work any ground of its own, and says so.
                int farmRules = FarmerJob.RulesOf(fm1).Count;
                Check($"A Farm without a field works no ground of its own, and its farmer " +
                      $"says so ({farmRules} plots; " +
                      $"'{Localization.instance.Localize(farmer.Status ?? "")}')",
                    farmRules == 0 && (farmer.Status ?? "").Contains("vc_a_field"));

                // Baseline for door passes. The planting check below passes only if the count has
                // risen above it.
                int doorPasses = ai != null ? ai.DoorPasses : 0;
                // One marker prefab is fetched here and used for every marker in the run. If it is
                // missing, every marker check fails.
                GameObject markerObj = ZNetScene.instance.GetPrefab("vc_field_marker");
                // The marker is set 14 m to the Farm's right, at ground height.
                Vector3 markerPos = fm1.transform.position + right * 14f;
                markerPos.y = ZoneSystem.instance.GetGroundHeight(markerPos);
                GameObject markerGo = markerObj != null
                    ? UnityEngine.Object.Instantiate(markerObj, markerPos,
                        Quaternion.identity) : null;
                if (markerGo != null) mine.Add(markerGo);
                marker = markerGo != null ? markerGo.GetComponent<FieldMarker>() : null;
                // Waits up to 15 s for the marker to pick up the Farm's id by itself. Nothing here
                // assigns it.
                for (float t = 0f; marker != null && marker.FarmId != fm1.Id && t < 15f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                bool joined = marker != null && marker.FarmId == fm1.Id;
                marker?.RequestSetSize(3);   // 3x3
                // Both requests go through the marker's own request methods. The one-second wait
                // below gives them time to apply.
                marker?.RequestSetCrop("sapling_carrot");
                yield return new WaitForSeconds(1f);

                // Two waits, each up to 180 s: first until a carrot sapling stands on one of the
                // marker's plots, then until the job reports at least 3 plots planted.
                for (float t = 0f; !carrotsPlanted() && t < 180f; t += 1f)
                    yield return new WaitForSeconds(1f);
                for (float t = 0f; (farmJob() == null || farmJob().Planted < 3) && t < 180f;
                     t += 1f)
                    yield return new WaitForSeconds(1f);
                // A single snapshot of the job, used by the next three checks.
                FarmerJob status = farmJob();
                Check("A farmer in a Farm turned 37° goes in and out by its door and plants (" +
                      $"{farmer.CitizenName}: door passes " +
                      $"{(ai != null ? ai.DoorPasses - doorPasses : -1)}" +
                      $", planted {(status != null ? status.Planted : -1)})",
                    ai != null && ai.DoorPasses > doorPasses
                    && status != null && status.Planted >= 3);
                // Fewer chest visits than planted plots means at least one visit fetched seeds for
                // more than one plot. For example, 3 plots after 1 visit passes, but 3 plots after
                // 3 visits fails.
                Check($"He takes seeds for several plots at once " +
                      $"({(status != null ? status.SeedFetches : -1)} visits to the chest for " +
                      $"{(status != null ? status.Planted : -1)} plots)",
                    status != null && status.Planted >= 3
                    && status.SeedFetches < status.Planted);
                Check($"A field marker 14 m away joins the Farm by itself, and its 3x3 field " +
                      $"of carrots is planted (joined {joined}, " +
                      $"size {(marker != null ? marker.Size : 0)}, " +
                      $"crop '{(marker != null ? marker.Crop : "")}', " +
                      $"carrots planted on it: {carrotsPlanted()})",
                    joined && marker.Size == 3
                    && marker.Crop == "sapling_carrot"
                    && carrotsPlanted());
                // A short pause before the seed bookkeeping is read.
                yield return new WaitForSeconds(2.5f);

                // The Farm keeps back the seeds its field plants, one per plot.
                IReadOnlyDictionary<string, int> working = fm1.Storage.Working;
                int seedsKept = working != null
                    && working.TryGetValue("CarrotSeeds", out int seedsWorking) ? seedsWorking : 0;
                // The chest's seed count is read both before and after Spare. The check accepts a
                // spare count that fits either reading, because the farmer may take seeds in
                // between. For example, 25 stored with 9 kept allows a spare count of 16.
                int seedsStored = fm1.Storage.Contents().TryGetValue("CarrotSeeds",
                    out int seedsHeld) ? seedsHeld : 0;
                int seedsSpare = fm1.Storage.Spare("CarrotSeeds", false, false);
                int seedsInChest = fm1.Storage.Contents().TryGetValue("CarrotSeeds",
                    out int seedsNow) ? seedsNow : 0;
                int plotCount = marker != null ? marker.PlotPositions().Count : -1;
                Check($"The Farm keeps the seeds its field plants, one per plot ({seedsKept} " +
                      $"CarrotSeeds kept for {plotCount} plots; {seedsInChest} in its chest, " +
                      $"{seedsSpare} spare)",
                    seedsKept == plotCount
                    && (seedsSpare == Mathf.Max(0, seedsStored - seedsKept)
                        || seedsSpare == Mathf.Max(0, seedsInChest - seedsKept)));

                // ---- A second field with a level-1 Farm stays on its marker -----------
                Vector3 secondPos = fm1.transform.position - right * 14f;
                secondPos.y = ZoneSystem.instance.GetGroundHeight(secondPos);
                GameObject secondGo = markerObj != null
                    ? UnityEngine.Object.Instantiate(markerObj, secondPos,
                        Quaternion.identity) : null;
                if (secondGo != null) mine.Add(secondGo);
                FieldMarker second = secondGo != null
                    ? secondGo.GetComponent<FieldMarker>() : null;
                // Twelve seconds gives any automatic joining time to happen before the marker is
                // read.
                yield return new WaitForSeconds(12f);

                // Teleports to 4 m ahead of the Farm, then waits up to 10 s until the player is
                // within 6 m of it before opening the hut window.
                Vector3 towardFarm = fm1.transform.position + fwd * 4f;
                towardFarm.y = ZoneSystem.instance.GetGroundHeight(towardFarm) + 0.2f;
                player.TeleportTo(towardFarm, player.transform.rotation, false);
                for (float t = 0f; Vector3.Distance(player.transform.position,
                        fm1.transform.position) > 6f && t < 10f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                Hut.Open(fm1);
                Hut.ShowTabForTest("fields");
                yield return new WaitForSeconds(1f);
                // Read after a one-second wait so the tab has filled in. Only the first 120
                // characters go into the log line.
                string fieldsText = Hut.TextForTest();
                float dFarm = Vector3.Distance(player.transform.position,
                    fm1.transform.position);
                Hut.Close();
                Check("A second field with a level-1 Farm stays without a Farm, and the " +
                      "Fields tab says 'Fields: 1 of 1' (its Farm: " +
                      $"'{(second != null ? second.FarmId : "none")}', you {dFarm:0} m from " +
                      $"the Farm, tab: {fieldsText.Substring(0, Mathf.Min(120, fieldsText.Length))})",
                    second != null && second.FarmId.Length == 0
                    && fieldsText.Contains("Fields: 1 of 1"));

                if (marker != null)
                {
                    // Tries size 7 under the id 424242L and expects the size to stay at 3 after
                    // one frame. Then the player's own request steps the size up once through
                    // FieldSizes.Bigger and expects size 5 with 24 plots.
                    marker.SetSizeAsForTest(424242L, 7);
                    yield return null;
                    bool strangerRefused = marker.Size == 3;
                    marker.RequestSetSize(FieldSizes.Bigger(marker.Size));
                    yield return new WaitForSeconds(1f);
                    Check($"The marker grows to 5x5 (24 plots) for one who may manage the " +
                          $"colony and not for a stranger (size {marker.Size}, " +
                          $"{marker.PlotPositions().Count} plots, stranger refused " +
                          $"{strangerRefused})",
                        marker.Size == 5 && marker.PlotPositions().Count == 24
                        && strangerRefused);
                }
                else
                    Check("The marker's window (no marker)", false);

                // Taken from its Farm by hand, and not joined again.
                if (marker != null)
                {
                    // The second marker is taken out of mine and destroyed before the first marker
                    // is released from its Farm.
                    if (secondGo != null)
                    {
                        mine.Remove(secondGo);
                        Remove(secondGo);
                    }
                    yield return new WaitForSeconds(1f);
                    // Assigning an empty Farm id releases the marker. After 12 s its FarmId must
                    // still be empty. The check logs the Fields module's AutoAssign flag next to
                    // the result.
                    marker.RequestAssign("");
                    yield return new WaitForSeconds(12f);
                    Check("A field taken from its Farm by hand stays without one (its Farm: '" +
                          marker.FarmId + "', the Farm takes new fields " +
                          $"by itself: {fields.AutoAssign})",
                        marker.FarmId.Length == 0);
                }
                else
                    Check("A field taken from its Farm (no marker)", false);

                // ---- A field inside a finished Farm's own work yard --------------------
                // Ground outside the walls but inside the finished site is worked too.
                if (build1 != null && build1.SiteFootprint != null
                    && build1.RoomFootprint != null)
                {
                    Vector3 yard = fm1.transform.position;
                    int yardSpots = -1;
                    for (float x = -10f; x <= 10f; x += 0.5f)
                        for (float z = -10f; z <= 10f; z += 0.5f)
                        {
                            Vector3 spot = fm1.transform.position + new Vector3(x, 0f, z);
                            int n = 0;
                            for (int i = -1; i <= 1; i++)
                                for (int j = -1; j <= 1; j++)
                                {
                                    Core.Vec3 v = CoreVectors.V(spot + new Vector3(
                                        i * 1.25f, 0f, j * 1.25f));
                                    if (build1.SiteFootprint.Contains(v)
                                        && !build1.RoomFootprint.Contains(v))
                                        n++;
                                }
                            if (n > yardSpots)
                            {
                                yardSpots = n;
                                yard = spot;
                            }
                        }
                    // The marker goes at ground height on the best-scoring centre.
                    yard.y = ZoneSystem.instance.GetGroundHeight(yard);
                    GameObject yardObj = markerObj != null
                        ? UnityEngine.Object.Instantiate(markerObj, yard, Quaternion.identity)
                        : null;
                    if (yardObj != null) mine.Add(yardObj);
                    FieldMarker yardMarker = yardObj != null
                        ? yardObj.GetComponent<FieldMarker>() : null;
                    // First waits up to 15 s for the yard marker to join the Farm, then up to 20 s
                    // for the farmer's status to stop asking for a field.
                    for (float t = 0f; yardMarker != null && yardMarker.FarmId != fm1.Id
                         && t < 15f; t += 0.5f)
                        yield return new WaitForSeconds(0.5f);
                    for (float t = 0f; (farmer.Status ?? "").Contains("vc_a_field") && t < 20f;
                         t += 0.5f)
                        yield return new WaitForSeconds(0.5f);
                    // The out PlotTally is only used to write the plot breakdown into the log text
                    // through FieldWords.Tally.
                    int yardRules = FarmerJob.RulesOf(fm1, out PlotTally yardDay).Count;
                    Check($"A field in the finished Farm's own yard (on its site, outside its " +
                          $"walls) is worked ({yardSpots} of 9 spots in the yard; joined " +
                          $"{yardMarker != null && yardMarker.FarmId == fm1.Id}; " +
                          $"{yardRules} plots: {FieldWords.Tally(yardDay)}; " +
                          $"'{Localization.instance.Localize(farmer.Status ?? "")}')",
                        yardMarker != null && yardMarker.FarmId == fm1.Id
                        && yardSpots >= 3 && yardRules > 0
                        && !(farmer.Status ?? "").Contains("vc_a_field"));
                    // The yard marker is removed right away, so later sections start from a Farm
                    // with no joined field.
                    if (yardObj != null)
                    {
                        mine.Remove(yardObj);
                        Remove(yardObj);
                    }
                }
                else
                    Check("A field in the Farm's own yard (no site footprint)", false);

                // A marker placed by a stranger joins neither the colony nor a Farm.
                Vector3 strayPos = fm1.transform.position - fwd * 16f;
                strayPos.y = ZoneSystem.instance.GetGroundHeight(strayPos);
                GameObject strayObj = markerObj != null
                    ? UnityEngine.Object.Instantiate(markerObj, strayPos, Quaternion.identity)
                    : null;
                if (strayObj != null)
                {
                    mine.Add(strayObj);
                    strayObj.GetComponent<ZNetView>()?.GetZDO()?.Set(
                        ZDOVars.s_creator, 424242L);
                }
                FieldMarker stray = strayObj != null ? strayObj.GetComponent<FieldMarker>() : null;
                yield return new WaitForSeconds(7f);
                Check("A field marker placed by a stranger doesn't join the colony " +
                      $"(its colony: '{(stray != null ? stray.ColonyId : "none")}', its Farm: " +
                      $"'{(stray != null ? stray.FarmId : "none")}')",
                    stray != null && stray.ColonyId.Length == 0 && stray.FarmId.Length == 0);

                // Recalled, the farmer comes to the Farm's door; pushed inside the walls,
                // he is moved to just inside it.
                if (ai != null) ai.Recall();
                yield return new WaitForSeconds(1f);
                farmer.RequestRecallToHut();
                yield return new WaitForSeconds(0.5f);
                Door door = build1 != null ? HutDoors.DoorOf(build1) : null;
                float atDoor = door != null ? Utils.DistanceXZ(farmer.transform.position,
                    door.transform.position) : 99f;
                Check("Recall to the hut puts the farmer by the Farm's door " +
                      $"({atDoor:0.0} m from it)", atDoor < 6f);
                // Works out a point 1.5 m from the Farm's centre toward its door, 0.1 m above the
                // Farm's base height, which places the farmer inside the walls.
                Vector3 fmCenter = fm1.transform.position;
                Vector3 toDoor = (door != null ? door.transform.position : fm1.transform.position)
                    - fm1.transform.position;
                Vector3 outside = fmCenter + toDoor.normalized * 1.5f;
                outside.y = fm1.transform.position.y + 0.1f;
                // Both the transform and the rigidbody are moved, so physics and the transform
                // agree on the new position.
                farmer.transform.position = outside;
                Rigidbody farmerBody = farmer.GetComponent<Rigidbody>();
                if (farmerBody != null) farmerBody.position = outside;
                yield return new WaitForSeconds(0.5f);
                // WedgeForTest must report that it moved him. After one frame he must be within
                // 2.5 m of the door.
                bool wedged = ai != null && ai.WedgeForTest();
                yield return null;
                float backAt = door != null ? Utils.DistanceXZ(farmer.transform.position,
                    door.transform.position) : 99f;
                Check($"A settler wedged inside a hut is moved to just inside its door " +
                      $"(moved {wedged}, now {backAt:0.0} m from the door)",
                    wedged && backAt < 2.5f);

                // ---- A settler brings raspberries from the Farm's chest to the Town Hall
                hallStore = hall.Storage;
                Inventory townStorage = hall.GetComponent<Container>().GetInventory();
                StockModule stock = hall.Stock;
                // The carrier is the first citizen other than the farmer who is owned locally,
                // belongs to the hall's colony and has no job. If there is none, no carrying is
                // forced below.
                Citizen carrier = Citizen.All.FirstOrDefault(c => c != null && c != farmer
                    && c.IsOwner && c.ColonyId == hall.ColonyId
                    && string.IsNullOrEmpty(c.Record.Job));
                FreeTimeRoutine ftr = carrier != null
                    ? carrier.GetComponent<CitizenAI>()?.FreeTimeState : null;
                // The hall's Keep in stock list must start with 10 for the *food entry.
                // StockCarried is a static counter, so a baseline is taken before the raspberries
                // are added.
                bool kept = stock != null && stock.List.Kept("*food") == 10;
                farmChest.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 20);
                int stockedBefore = FreeTimeRoutine.StockCarried;
                // Waits up to 180 s until the carried counter rises and the hall holds some food.
                // At t = 0, 15, 30 and so on, the carrier is pushed into CarryStock if his free
                // time is active and he is doing something else.
                for (float t = 0f; (FreeTimeRoutine.StockCarried == stockedBefore
                     || hallFood() == 0) && t < 180f; t += 1f)
                {
                    if (ftr != null && ftr.Active && ftr.Doing != Leisure.CarryStock
                        && (int)t % 15 == 0)
                        ftr.ForceForTest(Leisure.CarryStock);
                    yield return new WaitForSeconds(1f);
                }
                Check("The Town Hall keeps 10 food to start, and a settler with free time " +
                      $"brings raspberries from the Farm's chest (kept at first: {kept}; " +
                      $"brought {FreeTimeRoutine.StockCarried - stockedBefore}; the Town " +
                      $"Hall holds {hallFood()} food; " +
                      $"carrier {(carrier != null ? carrier.CitizenName : "none")})",
                    kept && FreeTimeRoutine.StockCarried > stockedBefore
                    && hallFood() > 0);

                // ---- Kept stock: only the spare is taken, its own use takes the rest ---
                townStorage.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 40);
                StockTab.SetForTest(hall, "Wood", 30);
                yield return new WaitForSeconds(1f);
                int woodSpare = hallStore.Spare("Wood", false, false);
                var load = new CarryLoad();
                int taken = 0;
                while (taken < 60 && hallStore.TryTakeItem("Wood", load, false, false, false))
                    taken++;
                int ownUse = 0;
                while (ownUse < 60 && hallStore.TryTakeItem("Wood", load, true, false, false))
                    ownUse++;
                Check($"With 30 Wood kept of 40, 10 are spare: taking stops after them, its " +
                      $"own use takes the rest (spare {woodSpare}, " +
                      $"taken {taken}, then {ownUse} for its own use)",
                    woodSpare == 10 && taken == 10 && ownUse == 30);
                StockTab.SetForTest(hall, "Wood", 0);
                yield return new WaitForSeconds(0.5f);

                // The list is encoded before and after a change under the id 424242L, and both
                // encodings must match.
                string listBefore = stock != null ? stock.List.Encode() : "";
                stock?.SetAsForTest(424242L, "1|Stone=5");
                yield return null;
                string listAfter = stock != null ? stock.List.Encode() : "?";
                Check("A stranger's change to a Keep in stock list is refused ('" + listBefore +
                      "' stays '" + listAfter + "')",
                    stock != null && listAfter == listBefore);

                // ---- With the Farm's chest full, the carry goes to the Town Hall's ------
                GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
                for (int i = 0; i < 200 && farmChest.CanAddItem(stone, 1); i++)
                    farmChest.AddItem(stone, 50);
                // The farmer gets a full load of Resin, at least 1 unit, and SaveCarry stores it.
                // While waiting up to 120 s for resin to reach the hall, the loop records whether
                // his status ever showed the chest-full delivery key.
                int carryUnits = Mathf.Max(1, ColonyConfig.FarmerCarryCapacity.Value);
                farmer.Carry.Add("Resin", carryUnits);
                farmer.SaveCarry();
                bool sawFull = false;
                for (float t = 0f; hallResin() == 0 && t < 120f; t += 0.5f)
                {
                    if ((farmer.Status ?? "") == "$vc_status_delivering_full")
                        sawFull = true;
                    yield return new WaitForSeconds(0.5f);
                }
                Check($"With the Farm's chest full the farmer takes his load to the Town " +
                      $"Hall's chest ({hallResin()} of {carryUnits} resin there, " +
                      $"'Delivering (his chest is full)' seen: {sawFull}, still carrying " +
                      $"{farmer.Carry.Count("Resin")})",
                    hallResin() > 0 && sawFull);

                // Takes out the Stone stacks one at a time until GetItem finds none, so the Farm's
                // chest has room again.
                ItemDrop.ItemData stoneItem = farmChest.GetItem("Stone", -1, true);
                while (stoneItem != null)
                {
                    farmChest.RemoveItem(stoneItem);
                    stoneItem = farmChest.GetItem("Stone", -1, true);
                }
                // Removes every food item, meaning any item whose FoodItems.Value is above 0, from
                // every storage building in the colony. The 5 raspberries added next are then the
                // colony's only food. ToList copies the items before removing them, so the
                // inventory is not changed while it is being enumerated.
                foreach (ColonyBuilding building in ColonyBuilding.All.Where(
                    b => b != null && b.IsValid && b.ColonyId == hall.ColonyId
                         && b.Storage != null))
                {
                    Inventory others = building.GetComponent<Container>().GetInventory();
                    foreach (ItemDrop.ItemData item in others.GetAllItems()
                        .Where(it => it.m_dropPrefab != null
                            && FoodItems.Value(it.m_dropPrefab.name) > 0f).ToList())
                        others.RemoveItem(item);
                }
                townStorage.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 5);
                // Uses the carrier when there is one, otherwise any other locally owned citizen of
                // the colony.
                Citizen service = carrier ?? Citizen.All.FirstOrDefault(
                    c => c != null && c != farmer && c.IsOwner
                         && c.ColonyId == hall.ColonyId);
                int dayNow = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
                if (service != null)
                {
                    // The citizen's meals are cleared and one is marked as missed, so a meal is
                    // due. The loop then waits up to 150 s for his last meal day to equal the
                    // current day.
                    service.ForgetMealsForTest();
                    service.MissMealForTest();
                    for (float t = 0f; service.Record.LastMealDay != dayNow && t < 150f;
                         t += 0.5f)
                        yield return new WaitForSeconds(0.5f);
                }
                int rasp = hallStore.Contents().TryGetValue("Raspberry", out int raspLeft)
                    ? raspLeft : 0;
                // Passes only if he ate today, is not hungry, and fewer than 5 raspberries are
                // left in the hall.
                Check($"With only kept food in the colony a settler whose meal is due eats " +
                      $"it ({(service != null ? service.CitizenName : "nobody")}: meal day " +
                      $"{(service != null ? service.Record.LastMealDay : -1)} of {dayNow}, " +
                      $"hungry {service != null && service.Record.Hungry}, {rasp} of 5 " +
                      $"raspberries left)",
                    service != null && service.Record.LastMealDay == dayNow
                    && !service.Record.Hungry && rasp < 5);

                // The Keep in stock tab on the Farm and on the Town Hall.
                Vector3 stockAtFarm = fm1.transform.position + fwd * 4f;
                stockAtFarm.y = ZoneSystem.instance.GetGroundHeight(stockAtFarm) + 0.2f;
                player.TeleportTo(stockAtFarm, player.transform.rotation, false);
                for (float t = 0f; Vector3.Distance(player.transform.position,
                        fm1.transform.position) > 6f && t < 10f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                Hut.Open(fm1);
                Hut.ShowTabForTest("stock");
                yield return new WaitForSeconds(1f);
                string farmStock = Hut.TextForTest();
                StockTab.SetForTest(fm1, "CarrotSeeds", 20);
                yield return new WaitForSeconds(1.5f);
                string farmStockAfter = Hut.TextForTest();
                Hut.Close();
                // Near the hall the teleport is repeated every 0.5 s, for up to 15 s, until the
                // player is within 6 m of it.
                Vector3 towardHall = hall.transform.position - fwd * 4f;
                towardHall.y = ZoneSystem.instance.GetGroundHeight(towardHall) + 0.2f;
                for (float t = 0f; Vector3.Distance(player.transform.position,
                        hall.transform.position) > 6f && t < 15f; t += 0.5f)
                {
                    player.TeleportTo(towardHall, player.transform.rotation, false);
                    yield return new WaitForSeconds(0.5f);
                }
                float dHall = Vector3.Distance(player.transform.position,
                    hall.transform.position);
                TownHall.Open(hall);
                TownHall.ShowTabForTest("stock");
                yield return new WaitForSeconds(1f);
                string hallStock = TownHall.TextForTest();
                TownHall.Close();
                // The seed name and the food line are localized before the search. The 'Keep in
                // stock' counts are compared as literal text.
                string carrotName = GrowWindow.ItemName("CarrotSeeds");
                string foodLine = Localization.instance.Localize("$vc_stock_any_food");
                bool farmNo = farmStock.Contains("Keep in stock: 0 of 5");
                bool farmRows = farmStockAfter.Contains("Keep in stock: 1 of 5")
                    && farmStockAfter.Contains(carrotName) && farmStockAfter.Contains("/ 20");
                bool hallYes = hallStock.Contains("Keep in stock: 1 of 10")
                    && hallStock.Contains(foodLine);
                // Only the part from 'Keep in stock:' onward goes into the log, shortened by
                // Short.
                int farmIdx = farmStockAfter.IndexOf("Keep in stock:");
                string farmPart = farmIdx >= 0 ? farmStockAfter.Substring(farmIdx) : farmStockAfter;
                Check($"The Keep in stock tab shows on the Farm ('Keep in stock: 0 of 5': " +
                      $"{farmNo}; then {carrotName} 20 kept: {farmRows}) and the " +
                      $"Town Hall ({foodLine}: {hallYes}; you {dHall:0} m from it) (Farm: " +
                      $"{Short(farmPart)}; " + "Town Hall: " + Short(hallStock) + ")",
                    farmNo && farmRows && hallYes);

                // ---- The trees a lumberjack goes for ------------------------------------
                Vector3 lhPos = basePos - fwd * 10f;
                lh = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, lhPos,
                    Quaternion.LookRotation(fwd), player.GetPlayerID());
                ConstructionModule lBuild = lh != null
                    ? lh.GetComponent<ConstructionModule>() : null;
                for (float t = 0f; lBuild != null && lBuild.Order == null && t < 15f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (lBuild != null && lBuild.Order != null) lBuild.FinishNow();
                for (float t = 0f; lBuild != null && !lBuild.IsBuilt && t < 40f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                lh?.GetComponent<Container>()?.GetInventory().AddItem(
                    ObjectDB.instance.GetItemPrefab("AxeFlint"), 1);
                WorkerModule lhWorkers = lh != null
                    ? lh.GetComponent<WorkerModule>() : null;
                lumberjack = null;
                for (float t = 0f; lhWorkers != null && lumberjack == null && t < 40f;
                     t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (lhWorkers.FindWorker(out Citizen hired,
                            out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                        lumberjack = hired;
                }
                // Unticks beech on the hut's fell list. Four trees are then spawned around the
                // hut: a beech 11 m to the right, fir A 11 m to the left, fir B farther off to the
                // left and ahead, and fir C to the right and ahead.
                lhWorkers?.RequestSetFell("beech", false);
                GameObject lBeech = DevHelpers.Spawn("Beech1", lhPos + right * 11f);
                GameObject lFirA = DevHelpers.Spawn("FirTree", lhPos - right * 11f);
                GameObject lFirB = DevHelpers.Spawn("FirTree", lhPos - right * 14f + fwd * 8f);
                GameObject lFirC = DevHelpers.Spawn("FirTree", lhPos + right * 13f + fwd * 6f);
                GameObject lWall = null;
                GameObject woodWall = ZNetScene.instance.GetPrefab("woodwall");
                // A player-owned wood wall goes 1.5 m in front of fir A. The check expects that
                // fir to be left standing while the wall exists.
                if (woodWall != null && lFirA != null)
                {
                    Vector3 wallPos = lFirA.transform.position + fwd * 1.5f;
                    wallPos.y = ZoneSystem.instance.GetGroundHeight(wallPos);
                    lWall = UnityEngine.Object.Instantiate(woodWall, wallPos,
                        Quaternion.LookRotation(right));
                    lWall.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(),
                        default(Splatform.PlatformUserID));
                }
                // A field marker beside the last fir: that fir is not spared by it.
                GameObject lYard = null;
                // A marker owned by the player goes 2 m in front of fir C.
                if (markerObj != null && lFirC != null)
                {
                    Vector3 yardPos = lFirC.transform.position + fwd * 2f;
                    yardPos.y = ZoneSystem.instance.GetGroundHeight(yardPos);
                    lYard = UnityEngine.Object.Instantiate(markerObj, yardPos, Quaternion.identity);
                    lYard.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(),
                        default(Splatform.PlatformUserID));
                }
                // The trees, the wall and the marker are all put in mine, so cleanup destroys
                // them.
                foreach (GameObject go in new[] { lBeech, lFirA, lFirB, lFirC, lWall, lYard })
                    if (go != null) mine.Add(go);
                yield return new WaitForSeconds(1f);

                // The job is captured once. Each LeavesStandingForTest call answers whether that
                // particular tree is spared.
                LumberjackJob ljJob = lumberjackJob();
                bool beechStays = ljJob != null && lBeech != null
                    && ljJob.LeavesStandingForTest(lBeech);
                bool walledStays = ljJob != null && lFirA != null
                    && ljJob.LeavesStandingForTest(lFirA);
                bool farFelled = ljJob != null && lFirB != null
                    && !ljJob.LeavesStandingForTest(lFirB);
                bool markerFirFelled = ljJob != null && lFirC != null && lYard != null
                    && !ljJob.LeavesStandingForTest(lFirC);
                bool touchedKept = false;
                bool touchedBeech = false;
                string chose = "";
                // Runs for at least 8 s and until some target has been seen, but never longer than
                // 60 s. Every 0.5 s it records whether the target is the beech or the walled fir,
                // and it remembers the last target's prefab name. From 3.5 s on, any target of the
                // beech kind that the catalog lists as a tree sets touchedBeech, whether or not
                // this run spawned it.
                for (float t = 0f; t < 60f && (chose.Length == 0 || t < 8f); t += 0.5f)
                {
                    GameObject target = lumberjackJob()?.TargetForTest;
                    if (target != null && (target == lBeech || target == lFirA))
                        touchedKept = true;
                    chose = target != null
                        ? Utils.GetPrefabName(target) + (target == lFirB ? " (the far fir)" : "")
                        : chose;
                    if (t >= 3.5f && target != null
                        && TreeKinds.Of(Utils.GetPrefabName(target)) == "beech"
                        && TreeCatalogBuilder.Catalog.KindOf(Utils.GetPrefabName(target))
                           == ChopKind.Tree)
                        touchedBeech = true;
                    yield return new WaitForSeconds(0.5f);
                }
                // Once the wall is destroyed, fir A must no longer be spared.
                if (lWall != null) Remove(lWall);
                yield return new WaitForSeconds(0.5f);
                bool walledFelled = ljJob != null && lFirA != null
                    && !ljJob.LeavesStandingForTest(lFirA);
                Check("The Trees list and trees by buildings: beech unticked and a fir by a " +
                      "player's wall stay standing, a fir further off is felled " +
                      $"(lumberjack {(lumberjack != null ? lumberjack.CitizenName : "none")}; " +
                      $"beech stays {beechStays}, walled fir stays {walledStays}, " +
                      $"far fir felled {farFelled}, fir by a field marker felled " +
                      $"{markerFirFelled}, the walled fir felled once the wall is gone " +
                      $"{walledFelled}; he chose '{chose}', touched a kept one {touchedKept}, " +
                      $"a standing beech {touchedBeech})",
                    lumberjack != null && beechStays && walledStays && farFelled
                    && markerFirFelled && walledFelled && chose.Length > 0
                    && !touchedKept && !touchedBeech);

                // ---- Stop at 200 wood, and work again with no limit ---------------------
                lhWorkers?.RequestSetWoodLimit(200);
                GameObject woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                for (int i = 0; i < 4; i++)
                    townStorage.AddItem(woodPrefab, 50);
                yield return new WaitForSeconds(0.5f);
                lumberjackJob()?.CountWoodNowForTest();
                bool enoughSeen = false;
                for (float t = 0f; !enoughSeen && t < 60f; t += 0.5f)
                {
                    enoughSeen = lumberjack != null
                        && lumberjack.Status == "$vc_status_enough_wood";
                    yield return new WaitForSeconds(0.5f);
                }
                // The saved limit is read back before it is set to 0. The check message treats 0
                // as no limit.
                int limitSaved = lhWorkers != null ? lhWorkers.WoodLimit : -1;
                lhWorkers?.RequestSetWoodLimit(0);
                // Every Wood stack is taken out of the hall's chest. After a forced recount, the
                // lumberjack has 20 s to leave the enough-wood status.
                ItemDrop.ItemData hallWood = townStorage.GetItem("Wood", -1, true);
                while (hallWood != null)
                {
                    townStorage.RemoveItem(hallWood);
                    hallWood = townStorage.GetItem("Wood", -1, true);
                }
                yield return new WaitForSeconds(0.5f);
                lumberjackJob()?.CountWoodNowForTest();
                bool backToWork = false;
                for (float t = 0f; !backToWork && t < 20f; t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    backToWork = lumberjack != null
                        && lumberjack.Status != "$vc_status_enough_wood";
                }
                Check("Stop at 200: with 200 Wood in the colony's chests the lumberjack says " +
                      "'Enough wood', with no limit he works again " +
                      $"(limit saved {limitSaved}, enough seen {enoughSeen}, back to work " +
                      $"{backToWork}: '{Localization.instance.Localize(lumberjack != null ? lumberjack.Status ?? "" : "")}')",
                    limitSaved == 200 && enoughSeen && backToWork);

                // ---- The farmer learns Farming ------------------------------------------
                Vector3 backToFarm = fm1.transform.position + fwd * 4f;
                backToFarm.y = ZoneSystem.instance.GetGroundHeight(backToFarm) + 0.2f;
                for (float t = 0f; Vector3.Distance(player.transform.position,
                        fm1.transform.position) > 6f && t < 15f; t += 0.5f)
                {
                    player.TeleportTo(backToFarm, player.transform.rotation, false);
                    yield return new WaitForSeconds(0.5f);
                }
                Hut.Open(fm1);
                Hut.ShowTabForTest("hut");
                yield return new WaitForSeconds(1f);
                string hutText = Hut.TextForTest();
                Hut.Close();
                string farmingWord = Localization.instance.Localize("$vc_skill_farming");
                CitizenRecord record = farmer.Record;
                string learningSection = ColonyConfig.LearningRate.Definition.Section;
                Check($"The farmer learns Farming as he works (Farming {record.Farming:0}, " +
                      $"practice {record.FarmingXp:0.00}); the Farm's window shows it " +
                      $"({hutText.Contains(farmingWord)}); the learning rate is in the " +
                      $"{learningSection} settings",
                    (record.Farming > 0f || record.FarmingXp > 0f)
                    && hutText.Contains(farmingWord) && learningSection == "Colony");

                // ---- Hand over: bag -> Builder's Hut chest -----------------------------
                Vector3 bhPos = basePos + right * 12f;
                bh = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, bhPos,
                    Quaternion.LookRotation(-right), player.GetPlayerID());
                ConstructionModule bhBuild = bh != null
                    ? bh.GetComponent<ConstructionModule>() : null;
                for (float t = 0f; bhBuild != null && bhBuild.Order == null && t < 15f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (bhBuild != null && bhBuild.Order != null) bhBuild.FinishNow();
                for (float t = 0f; bhBuild != null && !bhBuild.IsBuilt && t < 40f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                WorkerModule bhWorkers = bh != null ? bh.GetComponent<WorkerModule>() : null;
                Citizen builder = null;
                for (float t = 0f; bhWorkers != null && builder == null && t < 40f;
                     t += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                    if (bhWorkers.FindWorker(out Citizen hired,
                            out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                        builder = hired;
                }

                // The Forager's Hut is placed 12 m to the left. Only its order is awaited, not its
                // completion, so it remains an order with materials still needed.
                fh = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                    basePos - right * 12f, Quaternion.LookRotation(right),
                    player.GetPlayerID());
                ConstructionModule fhBuild = fh != null
                    ? fh.GetComponent<ConstructionModule>() : null;
                for (float t = 0f; fhBuild != null && fhBuild.Order == null && t < 15f;
                     t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                // Every item the order still needs is removed from all colony storage, so the
                // stores cannot cover any of it.
                needs = fhBuild != null ? fhBuild.RemainingNeeds() : new Dictionary<string, int>();
                foreach (ColonyBuilding building in ColonyBuilding.All.Where(
                    b => b != null && b.IsValid && b.ColonyId == hall.ColonyId
                         && b.Storage != null))
                {
                    Inventory others = building.GetComponent<Container>().GetInventory();
                    foreach (ItemDrop.ItemData item in others.GetAllItems()
                        .Where(it => it.m_dropPrefab != null
                            && needs.ContainsKey(it.m_dropPrefab.name)).ToList())
                        others.RemoveItem(item);
                }
                // Puts 40 Wood in the player's bag, then teleports repeatedly toward the Builder's
                // Hut until the player is within 6 m.
                Inventory bag = player.GetInventory();
                bag.AddItem(woodPrefab, 40);
                Vector3 towardBuilders = bhPos - right * 4f;
                towardBuilders.y = ZoneSystem.instance.GetGroundHeight(towardBuilders) + 0.2f;
                for (float t = 0f; bh != null && Vector3.Distance(player.transform.position,
                        bh.transform.position) > 6f && t < 15f; t += 0.5f)
                {
                    player.TeleportTo(towardBuilders, player.transform.rotation, false);
                    yield return new WaitForSeconds(0.5f);
                }
                Inventory bhChest = bh != null ? bh.GetComponent<Container>().GetInventory() : null;
                int bagBefore = CountWood(bag);
                int chestBefore = bhChest != null ? CountWood(bhChest) : 0;
                // Uses the builder's current order at his hut if there is one, otherwise the
                // Forager's Hut order.
                ConstructionModule order = (bh != null && builder != null
                    ? ConstructionModule.CurrentFor(bh, builder.Id) : null) ?? fhBuild;
                // Expected is the smaller of the bag's Wood and the Wood shortfall after what the
                // stores and the builder's own load provide. For example, with 40 in the bag and a
                // shortfall of 25, 25 is expected. With a shortfall of 60, it is capped at 40.
                int expected = Mathf.Min(bagBefore, NeedsTally.Shortfall(
                        order != null ? order.RemainingNeeds() : needs,
                        HandOver.Available(BuilderTools.StoresForBuilders(hall.ColonyId,
                                order != null ? order.transform.position : basePos,
                                order != null ? order.Building : null),
                            HandOverFromBag.BuilderCarries(order)))
                    .TryGetValue("Wood", out int woodShort) ? woodShort : 0);
                string handOverText = "";
                if (bh != null)
                {
                    Hut.Open(bh);
                    // The hand-over runs with the hut window open and returns a text, which the
                    // check reads.
                    handOverText = Hut.HandOver();
                    Hut.Close();
                }
                // Both amounts come from counting before and after, and each must equal expected.
                // The text check uses the localized hand-over message only up to its first '{', so
                // any filled-in numbers do not matter.
                int fromBag = bagBefore - CountWood(bag);
                int intoChest = (bhChest != null ? CountWood(bhChest) : 0) - chestBefore;
                Check("Hand over moves what the order still needs from your bag into the " +
                      "Builder's Hut's chest (builder " +
                      (builder != null ? builder.CitizenName : "none") + "; " +
                      $"wood expected {expected}, from the bag {fromBag}, into the chest " +
                      $"{intoChest}; '{handOverText}')",
                    builder != null && expected > 0 && fromBag == expected
                    && intoChest == expected
                    && handOverText.Contains(Localization.instance
                        .Localize("$vc_handover_done").Split('{')[0].Trim()));
                // Removes the Wood that stayed in the bag. For example, if 25 were handed over,
                // the remaining 15 are removed.
                if (40 - fromBag > 0)
                    bag.RemoveItem("$item_wood", 40 - fromBag, -1, true);

                // ---- Take down the Forager's Hut ----------------------------------------
                fhBuild?.FinishNow();
                for (float t = 0f; fhBuild != null && !fhBuild.IsBuilt && t < 30f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                WorkerModule fhWorkers = fh != null ? fh.GetComponent<WorkerModule>() : null;
                Citizen forager = null;
                for (float t = 0f; fhWorkers != null && forager == null && t < 30f; t += 0.5f)
                {
                    if (fhWorkers.FindWorker(out Citizen hired,
                            out RosterEntry _) == WorkerModule.WorkerState.Loaded)
                        forager = hired;
                    else
                        yield return new WaitForSeconds(0.5f);
                }
                // Records the material names the hut's valid plan pieces need. It also records
                // which drops already lie within 8 m before the take-down, after clearing the drop
                // cache so the scan is fresh.
                foragerSpot = fh != null ? fh.transform.position : basePos;
                materials = new HashSet<string>(fhBuild != null
                    ? fhBuild.Plan.Where(piece => piece.IsValid)
                        .SelectMany(piece => PiecePlacer.Needs(piece.Prefab).Keys)
                    : Enumerable.Empty<string>());
                WorldScan.InvalidateDrops();
                dropsBefore = new HashSet<ItemDrop>(WorldScan.Drops().Where(d =>
                    d != null && Vector3.Distance(d.transform.position, foragerSpot) < 8f));
                // Five Flint go into the hut's chest. After the take-down, the hall must hold
                // exactly 5 more Flint than it does now.
                fh?.GetComponent<Container>()?.GetInventory().AddItem(
                    ObjectDB.instance.GetItemPrefab("Flint"), 5);
                int flintBefore = CountFlint(townStorage);
                // A take-down requested under the id 424242L must not start. The player's own
                // request is then cancelled, and that must leave the order done. A second request
                // must start the take-down.
                fhBuild?.TakeDownForTest(424242L);
                yield return null;
                bool refused = fhBuild != null && !fhBuild.IsTakingDown;
                fhBuild?.RequestTakeDown();
                yield return new WaitForSeconds(0.5f);
                fhBuild?.RequestCancelTakeDown();
                yield return new WaitForSeconds(0.5f);
                bool cancelled = fhBuild != null && !fhBuild.IsTakingDown
                    && fhBuild.Order != null && fhBuild.Order.State == BuildState.Done;
                fhBuild?.RequestTakeDown();
                yield return new WaitForSeconds(0.5f);
                bool ordered = fhBuild != null && fhBuild.IsTakingDown;
                // The wait allows 8 s per plan piece, but never less than 240 s. For example, 40
                // pieces give 320 s. The loop ends early once fh reads as null, which Unity's null
                // check does for a destroyed object.
                float budget = Mathf.Max(240f, (fhBuild != null ? fhBuild.Plan.Count : 0) * 8f);
                for (float t = 0f; fh != null && t < budget; t += 1f)
                    yield return new WaitForSeconds(1f);
                bool gone = fh == null;
                int flintMoved = CountFlint(townStorage) - flintBefore;
                TownHallModule sagaHall = hall.GetComponent<TownHallModule>();
                // Looks for a takendown entry in the first saga page of 12 entries.
                bool sagaTold = sagaHall != null
                    && sagaHall.Saga.Page(0, 12).Any(e => e.Kind == "takendown");
                // Two more seconds before the forager's job and the leftover drops are checked.
                yield return new WaitForSeconds(2f);
                bool jobless = forager != null && string.IsNullOrEmpty(forager.Record.Job);
                WorldScan.InvalidateDrops();
                // Counts drops that are not pieces, were not there before, lie within 8 m of the
                // hut's spot, and are named after one of its plan materials. The check needs zero.
                int leftLying = WorldScan.Drops().Count(d => d != null && !d.IsPiece()
                    && !dropsBefore.Contains(d)
                    && Vector3.Distance(d.transform.position, foragerSpot) < 8f
                    && materials.Contains(Utils.GetPrefabName(d.gameObject)));
                Check($"Take down: a stranger is refused ({refused}), yours can be cancelled " +
                      $"({cancelled}) and is ordered ({ordered}); the builder " +
                      $"takes it down (gone {gone}), its chest's 5 Flint reach the Town Hall " +
                      $"({flintMoved}), the saga tells it ({sagaTold}), its forager " +
                      $"{(forager != null ? forager.CitizenName : "none")} is jobless " +
                      $"({jobless}), materials left lying there: {leftLying}",
                    refused && cancelled && ordered && gone && flintMoved == 5
                    && sagaTold && jobless && leftLying == 0);
            }
            finally
            {
                // Runs on normal completion and on the early yield break, turning off the frozen
                // time of day and restoring the walk-in setting.
                EnvMan.instance.m_debugTimeOfDay = false;
                ColonyConfig.NewcomersWalkIn.Value = walkInWas;
            }

            Log.Event($"vc_workertest: done — {s_pass} passed, {s_fail} failed");
            player.Message(MessageHud.MessageType.Center,
                $"vc_workertest: {s_pass} passed, {s_fail} failed");
            // With keep set, everything from the run stays in the world.
            if (keep)
                yield break;
            // ToList copies the citizens first, so Citizen.All is not enumerated while citizens
            // are being destroyed.
            foreach (Citizen citizen in Citizen.All.Where(c =>
                c != null && !before.Contains(c.Id)).ToList())
                Remove(citizen.gameObject);
            // Objects already destroyed read as null and are skipped.
            foreach (GameObject go in mine.Where(m => m != null))
                Remove(go);
            if (fm1 != null)
            {
                // Removes every plant within 25 m of the Farm on the ground plane, plus any carrot
                // pickables there, and then the Farm itself.
                Vector3 at = fm1.transform.position;
                foreach (Plant plant in WorldScan.Plants().Where(pl =>
                    pl != null && Utils.DistanceXZ(pl.transform.position, at) < 25f)
                    .ToList())
                    Remove(plant.gameObject);
                foreach (Pickable pickable in WorldScan.Pickables().Where(pk =>
                    pk != null && Utils.GetPrefabName(pk.gameObject) == "Pickable_Carrot"
                    && Utils.DistanceXZ(pk.transform.position, at) < 25f).ToList())
                    Remove(pickable.gameObject);
                Remove(fm1.gameObject);
            }
            // fh is usually already null here, after the take-down.
            if (lh != null) Remove(lh.gameObject);
            if (bh != null) Remove(bh.gameObject);
            if (fh != null) Remove(fh.gameObject);
            if (hall != null) Remove(hall.gameObject);
            Log.Event("vc_workertest: cleaned up");
        }

        /// <summary>
        /// Takes ownership first when another peer owns the object, then destroys it through the
        /// network scene. An object with no ZNetView goes straight to Destroy.
        /// </summary>
        private static void Remove(GameObject go)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
                view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// The newlines are replaced before cutting, but the cut length uses the original text's
        /// length. For example, 10 characters with 2 newlines become 14 characters and are cut back
        /// to 10, while a 200-character text is cut to 160.
        /// </summary>
        private static string Short(string text)
        {
            return text.Replace("\n", " | ").Substring(0,
                Mathf.Min(160, text.Length));
        }

        /// <summary>
        /// Records one result and logs it with PASS or FAIL in front of the description.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++;
            else s_fail++;
            Log.Event("vc_workertest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        /// <summary>
        /// Adds up the stack sizes of the items whose drop prefab is named Wood. Items with no drop
        /// prefab are left out.
        /// </summary>
        internal static int CountWood(Inventory inv) => inv.GetAllItems().Where(
            it => it.m_dropPrefab != null
                && it.m_dropPrefab.name == "Wood").Sum(it => it.m_stack);

        /// <summary>
        /// Counts Flint the same way CountWood counts Wood.
        /// </summary>
        internal static int CountFlint(Inventory inv) => inv.GetAllItems().Where(
            it => it.m_dropPrefab != null
                && it.m_dropPrefab.name == "Flint").Sum(it => it.m_stack);
    }
}
