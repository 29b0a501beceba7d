/*
 * Runs an in-game end-to-end check of the colony's workers as a Unity coroutine, polling the world
 * in short waits rather than blocking. Run places a town hall, then a farm, lumberjack hut,
 * builder's hut and forager hut in turn, and each stage reads state left by the one before it: the
 * hired farmer, the farm chest, the hall's store and keep list. Each result goes through Check,
 * which bumps the shared pass and fail counters and logs one line. A finally block restores the
 * time-of-day and newcomer settings. Unless keep is set, everything the run added is then removed.
 */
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

# nullable disable
namespace VikingColonies.DevTools
{
  /// <summary>
  /// End to end check of the workers. A Town Hall and a Farm 37° turned are put up beside the player and a farmer is hired. Field markers are placed and their carrots planted. Then food carrying, stock keeping, meals, the lumberjack's tree rules and wood limit, hand over to a builder and a hut's take down are checked. Unless kept, everything placed is removed afterwards.
  /// </summary>
  internal static class WorkerTest
  {
    /// <summary>
    /// Number of passed checks in the current run. Run resets it to zero, Check increments it, and
    /// the closing summary reports it.
    /// </summary>
    private static int s_pass;

    /// <summary>
    /// Number of failed checks. It follows the same life cycle as s_pass.
    /// </summary>
    private static int s_fail;

    private static void Remove(GameObject go) => TestKit.Remove(go);

    /// <summary>
    /// Builds a readable list of the solid objects standing on the given plots. It is used only to
    /// explain a failed planting check, and returns "nothing" when no plot is blocked.
    /// </summary>
    private static string WhatStandsOn(List<Vector3> plots)
    {
      List<string> found = new List<string>();
      foreach (Vector3 plot in plots)
      {
        // The sphere's centre is half a metre above the plot and its radius is 0.45 m, so it
        // catches what stands on the plot rather than the ground under it.
        foreach (Collider collider in Physics.OverlapSphere(plot + Vector3.up * 0.5f, 0.45f))
        {
          // Colliders that cannot block a plot, or that are expected on a field, are skipped:
          // triggers, plants, pickables, characters, dropped items and terrain.
          if (!(collider == null) && !collider.isTrigger && !(collider.GetComponentInParent<Plant>() != null) && !(collider.GetComponentInParent<Pickable>() != null) && !(collider.GetComponentInParent<Character>() != null) && !(collider.GetComponentInParent<ItemDrop>() != null) && !(collider.GetComponentInParent<Heightmap>() != null))
          {
            // For naming, the nearest Piece is preferred, then a TreeBase, then a Destructible.
            Component component = collider.GetComponentInParent<Piece>();
            if (component == null)
              component = collider.GetComponentInParent<TreeBase>();
            if (component == null)
              component = collider.GetComponentInParent<Destructible>();
            // A collider with none of those components is named only when it is on the
            // static_solid layer. Any other such collider gives null and is left out of the list.
            string what = component != null ? Utils.GetPrefabName(component.gameObject) : (collider.gameObject.layer == LayerMask.NameToLayer("static_solid") ? collider.name : null);
            if (what != null)
              found.Add($"{what} at ({plot.x:0.0}, {plot.z:0.0})");
          }
        }
      }
      // Duplicate entries are dropped and at most the first eight are kept, so the failure line
      // stays short.
      return found.Count == 0 ? "nothing" : string.Join(", ", found.Distinct<string>().Take<string>(8));
    }

    /// <summary>
    /// Squeezes window text into one log-friendly line. Newlines become " | " and the result is cut
    /// to 160 characters, so a 200-character text keeps its first 160.
    /// </summary>
    private static string Short(string text)
    {
      string line = text.Replace("\n", " | ");
      return line.Substring(0, Mathf.Min(160, line.Length));
    }

    /// <summary>
    /// Records one result: ok adds to the pass count, otherwise to the fail count, and a PASS or
    /// FAIL line is logged with the description.
    /// </summary>
    private static void Check(string what, bool ok)
    {
      if (ok)
        ++WorkerTest.s_pass;
      else
        ++WorkerTest.s_fail;
      Log.Event("vc_workertest: " + (ok ? "PASS" : "FAIL") + " " + what);
    }

    /// <summary>
    /// Total stack size of Wood in an inventory. Items without a drop prefab are skipped. The
    /// hand-over check compares this before and after, for both the bag and the builder's chest.
    /// </summary>
    internal static int WoodIn(Inventory inv) => inv.GetAllItems().Where<ItemDrop.ItemData>(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "Wood").Sum<ItemDrop.ItemData>(it => it.m_stack);

    /// <summary>
    /// Same sum for Flint, used to see whether the forager hut's 5 Flint reach the Town Hall after
    /// take-down.
    /// </summary>
    internal static int FlintIn(Inventory inv) => inv.GetAllItems().Where<ItemDrop.ItemData>(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "Flint").Sum<ItemDrop.ItemData>(it => it.m_stack);

    public static IEnumerator Run(Player player, bool keep)
    {
      // The counters are static, so they are reset here so that each run reports only its own
      // checks.
      WorkerTest.s_pass = WorkerTest.s_fail = 0;
      Log.Event("vc_workertest: starting");
      if (!player.InGodMode())
        player.SetGodMode(true);
      // Pins the time of day to a fixed debug value for the whole run. The finally block hands the
      // clock back.
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = 0.4f;
      Vector3 origin = player.transform.position;
      Vector3 forward = player.transform.forward;
      Vector3 right = player.transform.right;
      // The vertical part is dropped so that every offset built from these vectors lies in the
      // horizontal plane. Heights are then taken from the ground at each spot.
      forward.y = right.y = 0f;
      // Ids of the settlers that already exist. Cleanup removes only settlers whose id is missing
      // here, so the player's own colonists survive.
      HashSet<string> before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
      // Markers, trees and the wall placed by the run. Entries removed early are taken out of this
      // list so cleanup skips them.
      List<GameObject> spawned = new List<GameObject>();
      ColonyBuilding hall = null;
      ColonyBuilding farm = null;
      ColonyBuilding lumberHut = null;
      ColonyBuilding builderHut = null;
      ColonyBuilding foragerHut = null;
      // The player's newcomer setting is saved before being turned off for the run. The finally
      // block always writes this value back.
      bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
      try
      {
        ColonyConfig.NewcomersWalkIn.Value = false;
        hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, Quaternion.identity, player.GetPlayerID(), 0f, false, null);
        TownHallModule townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
        float wait;
        // Polls every 0.5 s, for at most 20 s, until the hall is founded. The loop ends at once if
        // the hall failed to place.
        for (wait = 0f; townHall != null && !townHall.Founded && wait < 20f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);

        // The Farm stands 22 m ahead and is turned 37° about the vertical, so its door is off the
        // player's axes. The farmer's door passes below rely on this.
        farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, origin + forward * 22f, Quaternion.Euler(0f, 37f, 0f), player.GetPlayerID(), 0f, false, null);
        ConstructionModule farmSite = farm != null ? farm.GetComponent<ConstructionModule>() : null;
        // The build sequence, repeated for every hut: wait up to 15 s for a construction order,
        // complete it at once, then wait up to 40 s for IsBuilt.
        for (wait = 0f; farmSite != null && farmSite.Order == null && wait < 15f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        if (farmSite != null && farmSite.Order != null)
          farmSite.FinishNow();
        for (wait = 0f; farmSite != null && !farmSite.IsBuilt && wait < 40f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);

        Citizen farmer = null;
        WorkerModule farmWorkers = farm != null ? farm.GetComponent<WorkerModule>() : null;
        // Each half second the Farm's worker slot is asked for its worker. The first time it
        // reports Loaded, that settler is taken as the farmer.
        for (wait = 0f; farmWorkers != null && farmer == null && wait < 30f; wait += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          if (farmWorkers.FindWorker(out Citizen found, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
            farmer = found;
        }
        // Without a Farm and a farmer nothing below can run, so one failure is recorded. yield
        // break then runs the finally block and ends the coroutine, so the summary and removal
        // after it are not reached.
        if (farm == null || farmer == null)
        {
          Check($"A turned Farm is put up and hires a farmer (Farm {farm != null}, farmer {farmer != null})", false);
          yield break;
        }

        Inventory farmChest = farm.GetComponent<Container>().GetInventory();
        // A cultivator and 30 carrot seeds give the farmer a tool and seed to work with.
        farmChest.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
        farmChest.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 30);
        CitizenAI ai = farmer.GetComponent<CitizenAI>();
        FieldsModule fields = farm.GetComponent<FieldsModule>();
        // The farmer's job is read anew on every call rather than cached, so each check sees
        // whatever job the AI holds at that moment.
        FarmerJob Job() => ai != null ? ai.JobForTest as FarmerJob : null;
        // With no field yet, the farmer's status is expected to carry the vc_a_field token. The
        // wait is up to 30 s.
        for (wait = 0f; !(farmer.Status ?? "").Contains("vc_a_field") && wait < 30f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        int rules = FarmerJob.RulesOf(farm).Count;
        Check($"A Farm without a field works no ground of its own, and its farmer says so ({rules} plots; '{Localization.instance.Localize(farmer.Status ?? "")}')", rules == 0 && (farmer.Status ?? "").Contains("vc_a_field"));

        // Door passes counted so far. The planting check compares against this, so only passes
        // made after this point count.
        int passesBefore = ai != null ? ai.DoorPasses : 0;
        GameObject markerPrefab = ZNetScene.instance.GetPrefab("vc_field_marker");
        Vector3 fieldSpot = farm.transform.position + right * 14f;
        fieldSpot.y = ZoneSystem.instance.GetGroundHeight(fieldSpot);
        // Trees, logs, bushes and rocks within 9 m of the field spot are cleared first, so plots
        // are not blocked by scenery.
        int cleared = TestKit.ClearAround(fieldSpot, 9f, null);
        Log.Event($"vc_workertest: the field's ground cleared ({cleared} trees, logs, bushes and rocks)");
        GameObject markerGo = markerPrefab != null ? Object.Instantiate(markerPrefab, fieldSpot, Quaternion.identity) : null;
        if (markerGo != null)
          spawned.Add(markerGo);
        FieldMarker marker = markerGo != null ? markerGo.GetComponent<FieldMarker>() : null;
        // True when any carrot sapling in the world stands on one of the marker's plots. Positions
        // are converted with CoreVectors.V for FieldPlots.OnPlot.
        bool CarrotsPlanted() => marker != null && WorldScan.Plants().Any(pl => pl != null && Utils.GetPrefabName(pl.gameObject) == "sapling_carrot" && FieldPlots.OnPlot(CoreVectors.V(pl.transform.position), marker.PlotPositions().Select(p => CoreVectors.V(p))));
        // The marker is placed with no farm given. The loop waits up to 15 s for it to join the
        // Farm by itself.
        for (wait = 0f; marker != null && marker.FarmId != farm.Id && wait < 15f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        bool joined = marker != null && marker.FarmId == farm.Id;
        marker?.RequestSetSize(3);
        marker?.RequestSetCrop("sapling_carrot");
        yield return new WaitForSeconds(1f);
        // Two waits of up to 180 s each: first for a carrot on the marker's plots, then for the
        // job to count at least 3 plantings.
        for (wait = 0f; !CarrotsPlanted() && wait < 180f; ++wait)
          yield return new WaitForSeconds(1f);
        for (wait = 0f; (Job() == null || Job().Planted < 3) && wait < 180f; ++wait)
          yield return new WaitForSeconds(1f);

        FarmerJob job = Job();
        string why = "";
        // Only on failure: the plot tally and a list of whatever stands on the plots are added to
        // the message.
        if (job == null || job.Planted < 3)
        {
          FarmerJob.RulesOf(farm, out PlotTally tally);
          why = "; its field: " + FieldWords.Tally(tally) + (marker != null ? "; on its plots: " + WhatStandsOn(marker.PlotPositions()) : "");
        }
        Check("A farmer in a Farm turned 37° goes in and out by its door and plants (" + farmer.CitizenName + $": door passes {(ai != null ? ai.DoorPasses - passesBefore : -1)}, planted {(job != null ? job.Planted : -1)}{why})", ai != null && ai.DoorPasses > passesBefore && job != null && job.Planted >= 3);
        // Fewer chest visits than plantings means he took seed for more than one plot per visit.
        // For example, 3 plots and 2 visits pass; 3 plots and 3 visits fail.
        Check($"He takes seeds for several plots at once ({(job != null ? job.SeedFetches : -1)} visits to the chest for {(job != null ? job.Planted : -1)} plots)", job != null && job.Planted >= 3 && job.SeedFetches < job.Planted);
        Check($"A field marker 14 m away joins the Farm by itself, and its 3x3 field of carrots is planted (joined {joined}, size {(marker != null ? marker.Size : 0)}, crop '{(marker != null ? marker.Crop : "")}', carrots planted on it: {CarrotsPlanted()})", joined && marker.Size == 3 && marker.Crop == "sapling_carrot" && CarrotsPlanted());
        yield return new WaitForSeconds(2.5f);

        IReadOnlyDictionary<string, int> working = farm.Storage.Working;
        // Working holds what the Farm keeps for its own fields. The check expects one seed kept
        // per plot of the marker.
        int keptSeeds = working != null && working.TryGetValue("CarrotSeeds", out int workingSeeds) ? workingSeeds : 0;
        int seedsBefore = farm.Storage.Contents().TryGetValue("CarrotSeeds", out int contained) ? contained : 0;
        int spareSeeds = farm.Storage.Spare("CarrotSeeds", false, false);
        int seedsInChest = farm.Storage.Contents().TryGetValue("CarrotSeeds", out int containedNow) ? containedNow : 0;
        int plotCount = marker != null ? marker.PlotPositions().Count : -1;
        // Spare is compared with the chest count read both before and after the call, and Max
        // keeps it from going negative. With 21 seeds in the chest and 9 kept, spare must be 12;
        // with 5 in the chest and 9 kept, spare must be 0.
        Check($"The Farm keeps the seeds its field plants, one per plot ({keptSeeds} CarrotSeeds kept for {plotCount} plots; {seedsInChest} in its chest, {spareSeeds} spare)", keptSeeds == plotCount && (spareSeeds == Mathf.Max(0, seedsBefore - keptSeeds) || spareSeeds == Mathf.Max(0, seedsInChest - keptSeeds)));

        Vector3 secondSpot = farm.transform.position - right * 14f;
        secondSpot.y = ZoneSystem.instance.GetGroundHeight(secondSpot);
        GameObject secondGo = markerPrefab != null ? Object.Instantiate(markerPrefab, secondSpot, Quaternion.identity) : null;
        if (secondGo != null)
          spawned.Add(secondGo);
        FieldMarker second = secondGo != null ? secondGo.GetComponent<FieldMarker>() : null;
        // A second marker on the Farm's other side gets 12 s to try to join. The check below
        // expects it to stay without a Farm.
        yield return new WaitForSeconds(12f);

        Vector3 farmFront = farm.transform.position + forward * 4f;
        farmFront.y = ZoneSystem.instance.GetGroundHeight(farmFront) + 0.2f;
        player.TeleportTo(farmFront, player.transform.rotation, false);
        // Waits up to 10 s until the player stands within 6 m of the Farm before its window is
        // opened.
        for (wait = 0f; Vector3.Distance(player.transform.position, farm.transform.position) > 6f && wait < 10f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        Hut.Open(farm);
        Hut.ShowTabForTest("fields");
        yield return new WaitForSeconds(1f);
        string fieldsTab = Hut.TextForTest();
        float farmDistance = Vector3.Distance(player.transform.position, farm.transform.position);
        Hut.Close();
        // A level-1 Farm is expected to hold a single field, so the tab must read "Fields: 1 of 1"
        // and the second marker's FarmId must stay empty.
        Check($"A second field with a level-1 Farm stays without a Farm, and the Fields tab says 'Fields: 1 of 1' (its Farm: '{(second != null ? second.FarmId : "none")}', you {farmDistance:0} m from the Farm, tab: {fieldsTab.Substring(0, Mathf.Min(120, fieldsTab.Length))})", second != null && second.FarmId.Length == 0 && fieldsTab.Contains("Fields: 1 of 1"));

        if (marker != null)
        {
          // A size change asked under a creator id that is not the player's. After one frame the
          // size must still be 3.
          marker.SetSizeAsForTest(424242L, 7);
          yield return null;
          bool strangerSizeRefused = marker.Size == 3;
          // The player's own request grows the field one step, from 3 to 5. The check expects 24
          // plots at that size.
          marker.RequestSetSize(FieldSizes.Bigger(marker.Size));
          yield return new WaitForSeconds(1f);
          Check($"The marker grows to 5x5 (24 plots) for one who may manage the colony and not for a stranger (size {marker.Size}, {marker.PlotPositions().Count} plots, stranger refused {strangerSizeRefused})", marker.Size == 5 && marker.PlotPositions().Count == 24 && strangerSizeRefused);
        }
        else
          Check("The marker's window (no marker)", false);

        if (marker != null)
        {
          if (secondGo != null)
          {
            // The second marker is taken out of the cleanup list before it is removed, so cleanup
            // does not remove it twice.
            spawned.Remove(secondGo);
            Remove(secondGo);
          }
          yield return new WaitForSeconds(1f);
          // Assigning an empty farm id takes the field from its Farm. After 12 s it must still be
          // empty, even when the Farm's AutoAssign is on.
          marker.RequestAssign("");
          yield return new WaitForSeconds(12f);
          Check("A field taken from its Farm by hand stays without one (its Farm: '" + marker.FarmId + $"', the Farm takes new fields by itself: {fields.AutoAssign})", marker.FarmId.Length == 0);
        }
        else
          Check("A field taken from its Farm (no marker)", false);

        if (farmSite != null && farmSite.SiteFootprint != null && farmSite.RoomFootprint != null)
        {
          Vector3 yardSpot = farm.transform.position;
          int yardSpots = -1;
          // Searches a 21 m square around the Farm in 0.5 m steps (41 x 41 candidates). Each
          // candidate is scored by how many of 9 points, 1.25 m apart, lie on the site footprint
          // but outside the room footprint.
          for (float dx = -10f; dx <= 10f; dx += 0.5f)
          {
            for (float dz = -10f; dz <= 10f; dz += 0.5f)
            {
              Vector3 at = farm.transform.position + new Vector3(dx, 0f, dz);
              int inYard = 0;
              for (int i = -1; i <= 1; i++)
              {
                for (int j = -1; j <= 1; j++)
                {
                  Vec3 spot = CoreVectors.V(at + new Vector3(i * 1.25f, 0f, j * 1.25f));
                  if (farmSite.SiteFootprint.Contains(spot) && !farmSite.RoomFootprint.Contains(spot))
                    inYard++;
                }
              }
              // The comparison is strict, so the first candidate with the top score wins.
              // yardSpots starts at -1, so the very first candidate is always taken.
              if (inYard > yardSpots)
              {
                yardSpots = inYard;
                yardSpot = at;
              }
            }
          }
          yardSpot.y = ZoneSystem.instance.GetGroundHeight(yardSpot);
          GameObject yardGo = markerPrefab != null ? Object.Instantiate(markerPrefab, yardSpot, Quaternion.identity) : null;
          if (yardGo != null)
            spawned.Add(yardGo);
          FieldMarker yardMarker = yardGo != null ? yardGo.GetComponent<FieldMarker>() : null;
          for (wait = 0f; yardMarker != null && yardMarker.FarmId != farm.Id && wait < 15f; wait += 0.5f)
            yield return new WaitForSeconds(0.5f);
          // After the yard marker joins, the loop waits up to 20 s for the status to drop the
          // need-a-field token.
          for (wait = 0f; (farmer.Status ?? "").Contains("vc_a_field") && wait < 20f; wait += 0.5f)
            yield return new WaitForSeconds(0.5f);
          int yardRules = FarmerJob.RulesOf(farm, out PlotTally yardTally).Count;
          // At least 3 of the 9 sample points must lie in the yard, the marker must belong to the
          // Farm, and the Farm must have plots to work.
          Check($"A field in the finished Farm's own yard (on its site, outside its walls) is worked ({yardSpots} of 9 spots in the yard; joined {yardMarker != null && yardMarker.FarmId == farm.Id}; {yardRules} plots: {FieldWords.Tally(yardTally)}; '{Localization.instance.Localize(farmer.Status ?? "")}')", yardMarker != null && yardMarker.FarmId == farm.Id && yardSpots >= 3 && yardRules > 0 && !(farmer.Status ?? "").Contains("vc_a_field"));
          if (yardGo != null)
          {
            spawned.Remove(yardGo);
            Remove(yardGo);
          }
        }
        else
          Check("A field in the Farm's own yard (no site footprint)", false);

        Vector3 strangerSpot = farm.transform.position - forward * 16f;
        strangerSpot.y = ZoneSystem.instance.GetGroundHeight(strangerSpot);
        GameObject strangerGo = markerPrefab != null ? Object.Instantiate(markerPrefab, strangerSpot, Quaternion.identity) : null;
        if (strangerGo != null)
        {
          spawned.Add(strangerGo);
          // The marker's creator in its network record is overwritten with an id that is not the
          // player's, before the marker has had a frame to join. After 7 s it must have neither a
          // colony nor a Farm.
          strangerGo.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, 424242L);
        }
        FieldMarker strangerMarker = strangerGo != null ? strangerGo.GetComponent<FieldMarker>() : null;
        yield return new WaitForSeconds(7f);
        Check("A field marker placed by a stranger doesn't join the colony (its colony: '" + (strangerMarker != null ? strangerMarker.ColonyId : "none") + "', its Farm: '" + (strangerMarker != null ? strangerMarker.FarmId : "none") + "')", strangerMarker != null && strangerMarker.ColonyId.Length == 0 && strangerMarker.FarmId.Length == 0);

        // The AI's recall comes first, then the settler's own recall request. After half a second
        // the farmer must be within 6 m of the door on the ground plane. With no door the distance
        // is set to 99, so the check fails.
        if (ai != null)
          ai.Recall();
        yield return new WaitForSeconds(1f);
        farmer.RequestRecallToHut();
        yield return new WaitForSeconds(0.5f);
        Door door = farmSite != null ? HutDoors.DoorOf(farmSite) : null;
        float fromDoor = door != null ? Utils.DistanceXZ(farmer.transform.position, door.transform.position) : 99f;
        Check($"Recall to the hut puts the farmer by the Farm's door ({fromDoor:0.0} m from it)", fromDoor < 6f);
        Vector3 toDoor = (door != null ? door.transform.position : farm.transform.position) - farm.transform.position;
        // The farmer is moved 1.5 m from the Farm's centre toward its door, 0.1 m above the Farm's
        // base.
        Vector3 inside = farm.transform.position + toDoor.normalized * 1.5f;
        inside.y = farm.transform.position.y + 0.1f;
        farmer.transform.position = inside;
        Rigidbody body = farmer.GetComponent<Rigidbody>();
        // The Rigidbody position is set too, so physics starts from the same spot as the
        // transform.
        if (body != null)
          body.position = inside;
        yield return new WaitForSeconds(0.5f);
        // WedgeForTest must report a move and leave the farmer within 2.5 m of the door.
        bool unwedged = ai != null && ai.WedgeForTest();
        yield return null;
        float nowFromDoor = door != null ? Utils.DistanceXZ(farmer.transform.position, door.transform.position) : 99f;
        Check($"A settler wedged inside a hut is moved to just inside its door (moved {unwedged}, now {nowFromDoor:0.0} m from the door)", unwedged && nowFromDoor < 2.5f);

        StorageModule hallStore = hall.Storage;
        Inventory hallChest = hall.GetComponent<Container>().GetInventory();
        StockModule hallStock = hall.Stock;
        // Both helpers read the hall's contents on every call, so loop conditions see fresh
        // counts.
        int HallFood() => FoodItems.Count(hallStore.Contents());
        int HallResin() => hallStore.Contents().TryGetValue("Resin", out int resin) ? resin : 0;
        // The carrier is an owned settler of this colony, other than the farmer, that has no job.
        Citizen carrier = Citizen.All.FirstOrDefault(c => c != null && c != farmer && c.IsOwner && c.ColonyId == hall.ColonyId && string.IsNullOrEmpty(c.Record.Job));
        FreeTimeRoutine freeTime = carrier != null ? carrier.GetComponent<CitizenAI>()?.FreeTimeState : null;
        // A new Town Hall's keep list is expected to hold "*food" at 10.
        bool keptAtFirst = hallStock != null && hallStock.List.Kept("*food") == 10;
        farmChest.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 20);
        int carriedBefore = FreeTimeRoutine.StockCarried;
        // Ends when the static carried counter has grown and the hall holds food, or after 180 s.
        // Every 15 s, if the carrier has free time but is doing something else, carrying stock is
        // forced.
        for (wait = 0f; (FreeTimeRoutine.StockCarried == carriedBefore || HallFood() == 0) && wait < 180f; ++wait)
        {
          if (freeTime != null && freeTime.Active && freeTime.Doing != Leisure.CarryStock && (int) wait % 15 == 0)
            freeTime.ForceForTest(Leisure.CarryStock);
          yield return new WaitForSeconds(1f);
        }
        Check($"The Town Hall keeps 10 food to start, and a settler with free time brings raspberries from the Farm's chest (kept at first: {keptAtFirst}; brought {FreeTimeRoutine.StockCarried - carriedBefore}; the Town Hall holds {HallFood()} food; carrier " + (carrier != null ? carrier.CitizenName : "none") + ")", keptAtFirst && FreeTimeRoutine.StockCarried > carriedBefore && HallFood() > 0);

        hallChest.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 40);
        // With 40 Wood in the chest and 30 kept, 10 are spare.
        StockTab.SetForTest(hall, "Wood", 30);
        yield return new WaitForSeconds(1f);
        int spareWood = hallStore.Spare("Wood", false, false);
        CarryLoad load = new CarryLoad();
        int taken = 0;
        // Each call is expected to take one unit. Taking for others must stop after 10; taking for
        // the store's own use must then get the other 30. The 60 cap bounds both loops.
        while (taken < 60 && hallStore.TryTakeItem("Wood", load, false, false, false))
          taken++;
        int takenForOwnUse = 0;
        while (takenForOwnUse < 60 && hallStore.TryTakeItem("Wood", load, true, false, false))
          takenForOwnUse++;
        Check($"With 30 Wood kept of 40, 10 are spare: taking stops after them, its own use takes the rest (spare {spareWood}, taken {taken}, then {takenForOwnUse} for its own use)", spareWood == 10 && taken == 10 && takenForOwnUse == 30);
        // The keep entry for Wood is set back to 0 so later wood checks are not held back.
        StockTab.SetForTest(hall, "Wood", 0);
        yield return new WaitForSeconds(0.5f);

        string listBefore = hallStock != null ? hallStock.List.Encode() : "";
        // A keep-list change asked under a creator id that is not the player's. One frame later
        // the encoded list must be unchanged.
        hallStock?.SetAsForTest(424242L, "1|Stone=5");
        yield return null;
        string listAfter = hallStock != null ? hallStock.List.Encode() : "?";
        Check("A stranger's change to a Keep in stock list is refused ('" + listBefore + "' stays '" + listAfter + "')", hallStock != null && listAfter == listBefore);

        GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
        // Stone is added 50 at a time until the Farm's chest accepts no more, so it is full. The
        // 200 rounds bound the loop.
        for (int n = 0; n < 200 && farmChest.CanAddItem(stone, 1); n++)
          farmChest.AddItem(stone, 50);
        // The load is at least 1, and SaveCarry stores it on the farmer.
        int capacity = Mathf.Max(1, ColonyConfig.FarmerCarryCapacity.Value);
        farmer.Carry.Add("Resin", capacity);
        farmer.SaveCarry();
        bool sawFull = false;
        // Up to 120 s for resin to reach the hall. The full-chest delivery status must be seen at
        // least once along the way.
        for (wait = 0f; HallResin() == 0 && wait < 120f; wait += 0.5f)
        {
          if ((farmer.Status ?? "") == "$vc_status_delivering_full")
            sawFull = true;
          yield return new WaitForSeconds(0.5f);
        }
        Check($"With the Farm's chest full the farmer takes his load to the Town Hall's chest ({HallResin()} of {capacity} resin there, 'Delivering (his chest is full)' seen: {sawFull}, still carrying {farmer.Carry.Count("Resin")})", HallResin() > 0 && sawFull);
        // Stone stacks are removed one at a time until none is left, so the Farm's chest is usable
        // again.
        ItemDrop.ItemData stoneItem = farmChest.GetItem("Stone", -1, true);
        while (stoneItem != null)
        {
          farmChest.RemoveItem(stoneItem);
          stoneItem = farmChest.GetItem("Stone", -1, true);
        }

        // All food is removed from every storage building of the colony. ToList takes a copy
        // first, so the inventory is not changed while it is being walked.
        foreach (ColonyBuilding building in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == hall.ColonyId && b.Storage != null))
        {
          Inventory inv = building.GetComponent<Container>().GetInventory();
          foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(it => it.m_dropPrefab != null && FoodItems.Value(it.m_dropPrefab.name) > 0f).ToList())
            inv.RemoveItem(item);
        }
        // With the hall keeping 10 food, these 5 raspberries are the colony's only food, and all
        // of them are kept.
        hallChest.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 5);
        Citizen eater = carrier ?? Citizen.All.FirstOrDefault(c => c != null && c != farmer && c.IsOwner && c.ColonyId == hall.ColonyId);
        int today = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        if (eater != null)
        {
          // The eater's meal record is cleared and a meal marked missed, so a meal is due now. The
          // loop waits up to 150 s for the last meal day to become today.
          eater.ForgetMealsForTest();
          eater.MissMealForTest();
          for (wait = 0f; eater.Record.LastMealDay != today && wait < 150f; wait += 0.5f)
            yield return new WaitForSeconds(0.5f);
        }
        int raspberriesLeft = hallStore.Contents().TryGetValue("Raspberry", out int raspberries) ? raspberries : 0;
        // To pass, the eater must have eaten today, must not be hungry, and at least one raspberry
        // must be gone.
        Check("With only kept food in the colony a settler whose meal is due eats it (" + (eater != null ? eater.CitizenName : "nobody") + $": meal day {(eater != null ? eater.Record.LastMealDay : -1)} of {today}, hungry {eater != null && eater.Record.Hungry}, {raspberriesLeft} of 5 raspberries left)", eater != null && eater.Record.LastMealDay == today && !eater.Record.Hungry && raspberriesLeft < 5);

        farmFront = farm.transform.position + forward * 4f;
        farmFront.y = ZoneSystem.instance.GetGroundHeight(farmFront) + 0.2f;
        player.TeleportTo(farmFront, player.transform.rotation, false);
        for (wait = 0f; Vector3.Distance(player.transform.position, farm.transform.position) > 6f && wait < 10f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        Hut.Open(farm);
        Hut.ShowTabForTest("stock");
        yield return new WaitForSeconds(1f);
        string farmTabBefore = Hut.TextForTest();
        // The farm's stock tab is read before and after keeping 20 carrot seeds, to see the list
        // go from empty to one entry.
        StockTab.SetForTest(farm, "CarrotSeeds", 20);
        yield return new WaitForSeconds(1.5f);
        string farmTabAfter = Hut.TextForTest();
        Hut.Close();

        Vector3 hallSpot = hall.transform.position - forward * 4f;
        hallSpot.y = ZoneSystem.instance.GetGroundHeight(hallSpot) + 0.2f;
        // The teleport is repeated every half second until the player is within 6 m of the hall,
        // for up to 15 s.
        for (wait = 0f; Vector3.Distance(player.transform.position, hall.transform.position) > 6f && wait < 15f; wait += 0.5f)
        {
          player.TeleportTo(hallSpot, player.transform.rotation, false);
          yield return new WaitForSeconds(0.5f);
        }
        float hallDistance = Vector3.Distance(player.transform.position, hall.transform.position);
        TownHall.Open(hall);
        TownHall.ShowTabForTest("stock");
        yield return new WaitForSeconds(1f);
        string hallTab = TownHall.TextForTest();
        TownHall.Close();
        string seedsName = GrowWindow.ItemName("CarrotSeeds");
        string anyFood = Localization.instance.Localize("$vc_stock_any_food");
        // The compared text is the window's English wording. The Farm's list is expected to allow
        // 5 entries and the hall's 10; "/ 20" shows the kept amount.
        bool farmKeepsNone = farmTabBefore.Contains("Keep in stock: 0 of 5");
        bool farmKeepsSeeds = farmTabAfter.Contains("Keep in stock: 1 of 5") && farmTabAfter.Contains(seedsName) && farmTabAfter.Contains("/ 20");
        bool hallKeepsFood = hallTab.Contains("Keep in stock: 1 of 10") && hallTab.Contains(anyFood);
        // Only the part from "Keep in stock:" on is logged, so the message shows the list itself.
        int stockAt = farmTabAfter.IndexOf("Keep in stock:");
        string farmStock = stockAt >= 0 ? farmTabAfter.Substring(stockAt) : farmTabAfter;
        Check($"The Keep in stock tab shows on the Farm ('Keep in stock: 0 of 5': {farmKeepsNone}; then {seedsName} 20 kept: {farmKeepsSeeds}) and the Town Hall ({anyFood}: {hallKeepsFood}; you {hallDistance:0} m from it) (Farm: {Short(farmStock)}; Town Hall: " + Short(hallTab) + ")", farmKeepsNone && farmKeepsSeeds && hallKeepsFood);

        Vector3 lumberSpot = origin - forward * 10f;
        // The lumberjack hut stands 10 m behind the start point and faces the player's forward
        // direction. It follows the same build and hire steps as the Farm.
        lumberHut = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, lumberSpot, Quaternion.LookRotation(forward), player.GetPlayerID(), 0f, false, null);
        ConstructionModule lumberSite = lumberHut != null ? lumberHut.GetComponent<ConstructionModule>() : null;
        for (wait = 0f; lumberSite != null && lumberSite.Order == null && wait < 15f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        if (lumberSite != null && lumberSite.Order != null)
          lumberSite.FinishNow();
        for (wait = 0f; lumberSite != null && !lumberSite.IsBuilt && wait < 40f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        // A flint axe in its chest gives the lumberjack a tool.
        lumberHut?.GetComponent<Container>()?.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("AxeFlint"), 1);
        WorkerModule lumberWorkers = lumberHut != null ? lumberHut.GetComponent<WorkerModule>() : null;
        Citizen lumberjack = null;
        for (wait = 0f; lumberWorkers != null && lumberjack == null && wait < 40f; wait += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          if (lumberWorkers.FindWorker(out Citizen hired, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
            lumberjack = hired;
        }
        LumberjackJob LumberJob() => lumberjack != null ? lumberjack.GetComponent<CitizenAI>()?.JobForTest as LumberjackJob : null;

        // Beech is unticked on the hut's Trees list, so beeches are to be left standing.
        lumberWorkers?.RequestSetFell("beech", false);
        // Four trees around the hut. An unticked beech 11 m right; a fir 11 m left with a wall
        // beside it; a fir further off to the left and ahead; and a fir 13 m right, 6 m ahead,
        // next to a field marker.
        GameObject beech = DevHelpers.Spawn("Beech1", lumberSpot + right * 11f);
        GameObject walledFir = DevHelpers.Spawn("FirTree", lumberSpot - right * 11f);
        GameObject farFir = DevHelpers.Spawn("FirTree", lumberSpot - right * 14f + forward * 8f);
        GameObject markedFir = DevHelpers.Spawn("FirTree", lumberSpot + right * 13f + forward * 6f);
        GameObject wall = null;
        GameObject wallPrefab = ZNetScene.instance.GetPrefab("woodwall");
        if (wallPrefab != null && walledFir != null)
        {
          Vector3 wallSpot = walledFir.transform.position + forward * 1.5f;
          wallSpot.y = ZoneSystem.instance.GetGroundHeight(wallSpot);
          wall = Object.Instantiate(wallPrefab, wallSpot, Quaternion.LookRotation(right));
          // The wall's creator is set to the player, so it counts as a player's building next to
          // the walled fir.
          wall.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
        }
        GameObject firMarker = null;
        if (markerPrefab != null && markedFir != null)
        {
          Vector3 firMarkerSpot = markedFir.transform.position + forward * 2f;
          firMarkerSpot.y = ZoneSystem.instance.GetGroundHeight(firMarkerSpot);
          firMarker = Object.Instantiate(markerPrefab, firMarkerSpot, Quaternion.identity);
          // A field marker 2 m from this fir. The check expects this fir to be felled even so.
          firMarker.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), default(Splatform.PlatformUserID));
        }
        foreach (GameObject placed in new[] { beech, walledFir, farFir, markedFir, wall, firMarker })
        {
          if (placed != null)
            spawned.Add(placed);
        }
        yield return new WaitForSeconds(1f);
        for (wait = 0f; lumberjack != null && LumberJob() == null && wait < 60f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);

        LumberjackJob lumberJob = LumberJob();
        bool beechStays = lumberJob != null && beech != null && lumberJob.LeavesStandingForTest(beech);
        bool walledStays = lumberJob != null && walledFir != null && lumberJob.LeavesStandingForTest(walledFir);
        bool farFelled = lumberJob != null && farFir != null && !lumberJob.LeavesStandingForTest(farFir);
        bool markedFelled = lumberJob != null && markedFir != null && firMarker != null && !lumberJob.LeavesStandingForTest(markedFir);
        bool touchedKept = false;
        bool touchedBeech = false;
        string chose = "";
        // Samples the lumberjack's target every half second for at least 8 s, and beyond that only
        // until some target has been seen, up to 60 s. A target seen at 2 s ends the loop at 8 s;
        // if none is ever seen, the loop runs the full 60 s.
        for (wait = 0f; wait < 60f && (chose.Length == 0 || wait < 8f); wait += 0.5f)
        {
          GameObject target = LumberJob()?.TargetForTest;
          if (target != null && (target == beech || target == walledFir))
            touchedKept = true;
          chose = target != null ? Utils.GetPrefabName(target) + (target == farFir ? " (the far fir)" : "") : chose;
          // From 3.5 s on, targeting any beech that the catalogue calls a tree counts as touching
          // a standing beech, not just the spawned one.
          if (wait >= 3.5f && target != null && TreeKinds.Of(Utils.GetPrefabName(target)) == "beech" && TreeCatalogBuilder.Catalog.KindOf(Utils.GetPrefabName(target)) == ChopKind.Tree)
            touchedBeech = true;
          yield return new WaitForSeconds(0.5f);
        }
        // With the wall gone, the walled fir is asked again and must now be fellable.
        if (wall != null)
          Remove(wall);
        yield return new WaitForSeconds(0.5f);
        bool walledFelled = lumberJob != null && walledFir != null && !lumberJob.LeavesStandingForTest(walledFir);
        Check($"The Trees list and trees by buildings: beech unticked and a fir by a player's wall stay standing, a fir further off is felled (lumberjack {(lumberjack != null ? lumberjack.CitizenName : "none")}; beech stays {beechStays}, walled fir stays {walledStays}, far fir felled {farFelled}, fir by a field marker felled {markedFelled}, the walled fir felled once the wall is gone {walledFelled}; he chose '{chose}', touched a kept one {touchedKept}, a standing beech {touchedBeech})", lumberjack != null && beechStays && walledStays && farFelled && markedFelled && walledFelled && chose.Length > 0 && !touchedKept && !touchedBeech);

        // The wood limit is 200, and exactly 200 Wood is put in the hall's chest, four stacks of
        // 50.
        lumberWorkers?.RequestSetWoodLimit(200);
        GameObject woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
        for (int n = 0; n < 4; n++)
          hallChest.AddItem(woodPrefab, 50);
        yield return new WaitForSeconds(0.5f);
        LumberJob()?.CountWoodNowForTest();
        bool enoughSeen = false;
        float enoughWait = 0f;
        // Waits for the "enough wood" status. Without it the loop runs at least 60 s, and up to
        // 240 s while the job itself says it has enough wood. enoughWait still grows on the pass
        // that sees the status.
        while (!enoughSeen && (enoughWait < 60f || (LumberJob()?.EnoughWoodForTest ?? false) && enoughWait < 240f))
        {
          enoughSeen = lumberjack != null && lumberjack.Status == "$vc_status_enough_wood";
          if (!enoughSeen)
            yield return new WaitForSeconds(0.5f);
          enoughWait += 0.5f;
        }
        // The stored limit is read back before it is cleared, to prove the 200 was saved.
        int limitSaved = lumberWorkers != null ? lumberWorkers.WoodLimit : -1;
        lumberWorkers?.RequestSetWoodLimit(0);
        // All Wood is taken out of the hall; after a recount the lumberjack must leave the "enough
        // wood" status within 20 s.
        ItemDrop.ItemData woodItem = hallChest.GetItem("Wood", -1, true);
        while (woodItem != null)
        {
          hallChest.RemoveItem(woodItem);
          woodItem = hallChest.GetItem("Wood", -1, true);
        }
        yield return new WaitForSeconds(0.5f);
        LumberJob()?.CountWoodNowForTest();
        bool backToWork = false;
        for (wait = 0f; !backToWork && wait < 20f; wait += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          backToWork = lumberjack != null && lumberjack.Status != "$vc_status_enough_wood";
        }
        Check($"Stop at 200: with 200 Wood in the colony's chests the lumberjack says 'Enough wood', with no limit he works again (limit saved {limitSaved}, enough seen {enoughSeen} after {enoughWait:0} s, back to work {backToWork}: '{Localization.instance.Localize(lumberjack != null ? lumberjack.Status ?? "" : "")}')", limitSaved == 200 && enoughSeen && backToWork);

        farmFront = farm.transform.position + forward * 4f;
        farmFront.y = ZoneSystem.instance.GetGroundHeight(farmFront) + 0.2f;
        for (wait = 0f; Vector3.Distance(player.transform.position, farm.transform.position) > 6f && wait < 15f; wait += 0.5f)
        {
          player.TeleportTo(farmFront, player.transform.rotation, false);
          yield return new WaitForSeconds(0.5f);
        }
        Hut.Open(farm);
        Hut.ShowTabForTest("hut");
        yield return new WaitForSeconds(1f);
        string hutTab = Hut.TextForTest();
        Hut.Close();
        string farming = Localization.instance.Localize("$vc_skill_farming");
        CitizenRecord record = farmer.Record;
        string section = ColonyConfig.LearningRate.Definition.Section;
        // To pass, either the farmer's Farming level or his practice must have grown, the Farm's
        // hut tab must show the Farming name, and the learning rate setting must sit in the Colony
        // section.
        Check($"The farmer learns Farming as he works (Farming {record.Farming:0}, practice {record.FarmingXp:0.00}); the Farm's window shows it ({hutTab.Contains(farming)}); the learning rate is in the {section} settings", (record.Farming > 0f || record.FarmingXp > 0f) && hutTab.Contains(farming) && section == "Colony");

        Vector3 builderSpot = origin + right * 12f;
        // The builder's hut stands 12 m to the player's right and faces back toward the start
        // point.
        builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, builderSpot, Quaternion.LookRotation(-right), player.GetPlayerID(), 0f, false, null);
        ConstructionModule builderSite = builderHut != null ? builderHut.GetComponent<ConstructionModule>() : null;
        for (wait = 0f; builderSite != null && builderSite.Order == null && wait < 15f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        if (builderSite != null && builderSite.Order != null)
          builderSite.FinishNow();
        for (wait = 0f; builderSite != null && !builderSite.IsBuilt && wait < 40f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        WorkerModule builderWorkers = builderHut != null ? builderHut.GetComponent<WorkerModule>() : null;
        Citizen builder = null;
        for (wait = 0f; builderWorkers != null && builder == null && wait < 40f; wait += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          if (builderWorkers.FindWorker(out Citizen builderFound, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
            builder = builderFound;
        }

        // The forager hut is left unbuilt, so its construction order has needs for the hand-over
        // to fill.
        foragerHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, origin - right * 12f, Quaternion.LookRotation(right), player.GetPlayerID(), 0f, false, null);
        ConstructionModule foragerSite = foragerHut != null ? foragerHut.GetComponent<ConstructionModule>() : null;
        for (wait = 0f; foragerSite != null && foragerSite.Order == null && wait < 15f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        Dictionary<string, int> needs = foragerSite != null ? foragerSite.RemainingNeeds() : new Dictionary<string, int>();
        // Every material the forager site still needs is removed from the colony's stores, so the
        // shortfall has to come from the player's bag.
        foreach (ColonyBuilding building in ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == hall.ColonyId && b.Storage != null))
        {
          Inventory inv = building.GetComponent<Container>().GetInventory();
          foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(it => it.m_dropPrefab != null && needs.ContainsKey(it.m_dropPrefab.name)).ToList())
            inv.RemoveItem(item);
        }
        Inventory bag = player.GetInventory();
        bag.AddItem(woodPrefab, 40);
        Vector3 builderFront = builderSpot - right * 4f;
        builderFront.y = ZoneSystem.instance.GetGroundHeight(builderFront) + 0.2f;
        for (wait = 0f; builderHut != null && Vector3.Distance(player.transform.position, builderHut.transform.position) > 6f && wait < 15f; wait += 0.5f)
        {
          player.TeleportTo(builderFront, player.transform.rotation, false);
          yield return new WaitForSeconds(0.5f);
        }
        Inventory builderChest = builderHut != null ? builderHut.GetComponent<Container>().GetInventory() : null;
        int bagWood = WoodIn(bag);
        int chestWood = builderChest != null ? WoodIn(builderChest) : 0;
        // The builder's current order is used when there is one, otherwise the forager site.
        ConstructionModule order = (builderHut != null && builder != null ? ConstructionModule.CurrentFor(builderHut, builder.Id) : null) ?? foragerSite;
        // Expected hand-over = the smaller of the bag's wood and the Wood shortfall, after colony
        // stores and the builder's own load are counted. With 10 Wood short, nothing stored or
        // carried, and 40 in the bag, expected is 10. No Wood shortfall gives 0, which fails the
        // check.
        int expected = Mathf.Min(bagWood, NeedsTally.Shortfall(order != null ? order.RemainingNeeds() : needs, HandOver.Available(BuilderTools.StoresForBuilders(hall.ColonyId, order != null ? order.transform.position : origin, order != null ? order.Building : null), HandOverFromBag.BuilderCarries(order))).TryGetValue("Wood", out int shortWood) ? shortWood : 0);
        string handOver = "";
        if (builderHut != null)
        {
          Hut.Open(builderHut);
          handOver = Hut.HandOver();
          Hut.Close();
        }
        int fromBag = bagWood - WoodIn(bag);
        int intoChest = (builderChest != null ? WoodIn(builderChest) : 0) - chestWood;
        // The hand-over message is matched against the localized success text only up to its first
        // placeholder brace, so the filled-in numbers do not matter.
        Check("Hand over moves what the order still needs from your bag into the Builder's Hut's chest (builder " + (builder != null ? builder.CitizenName : "none") + $"; wood expected {expected}, from the bag {fromBag}, into the chest {intoChest}; '{handOver}')", builder != null && expected > 0 && fromBag == expected && intoChest == expected && handOver.Contains(Localization.instance.Localize("$vc_handover_done").Split('{')[0].Trim()));
        // The wood still in the bag is taken back out, so the player keeps none of the 40 added
        // for the test.
        if (40 - fromBag > 0)
          bag.RemoveItem("$item_wood", 40 - fromBag, -1, true);

        foragerSite?.FinishNow();
        for (wait = 0f; foragerSite != null && !foragerSite.IsBuilt && wait < 30f; wait += 0.5f)
          yield return new WaitForSeconds(0.5f);
        WorkerModule foragerWorkers = foragerHut != null ? foragerHut.GetComponent<WorkerModule>() : null;
        Citizen forager = null;
        for (wait = 0f; foragerWorkers != null && forager == null && wait < 30f; wait += 0.5f)
        {
          // This loop yields only while no worker is loaded, so it ends as soon as the forager is
          // found.
          if (foragerWorkers.FindWorker(out Citizen picked, out RosterEntry _) == WorkerModule.WorkerState.Loaded)
            forager = picked;
          else
            yield return new WaitForSeconds(0.5f);
        }

        Vector3 foragerSpot = foragerHut != null ? foragerHut.transform.position : origin;
        // Names of every item that the hut's valid plan pieces need. Only drops of these count as
        // left-behind materials.
        HashSet<string> materials = new HashSet<string>(foragerSite != null ? foragerSite.Plan.Where(pl => pl.IsValid).SelectMany(pl => PiecePlacer.Needs(pl.Prefab).Keys) : Enumerable.Empty<string>());
        WorldScan.InvalidateDrops();
        // Drops already lying within 8 m are remembered, so only new ones are counted after
        // take-down.
        HashSet<ItemDrop> dropsBefore = new HashSet<ItemDrop>(WorldScan.Drops().Where(d => d != null && Vector3.Distance(d.transform.position, foragerSpot) < 8f));
        foragerHut?.GetComponent<Container>()?.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 5);
        int flintBefore = FlintIn(hallChest);
        // A take-down asked under a creator id that is not the player's. One frame later the hut
        // must not be taking down.
        foragerSite?.TakeDownForTest(424242L);
        yield return null;
        bool takeDownRefused = foragerSite != null && !foragerSite.IsTakingDown;
        foragerSite?.RequestTakeDown();
        yield return new WaitForSeconds(0.5f);
        foragerSite?.RequestCancelTakeDown();
        yield return new WaitForSeconds(0.5f);
        // Cancelling must leave the hut not taking down, with its order back in the Done state.
        bool cancelled = foragerSite != null && !foragerSite.IsTakingDown && foragerSite.Order != null && foragerSite.Order.State == BuildState.Done;
        foragerSite?.RequestTakeDown();
        yield return new WaitForSeconds(0.5f);
        bool ordered = foragerSite != null && foragerSite.IsTakingDown;
        // Waits at least 240 s, or 8 s per plan piece when that is longer (40 pieces give 320 s),
        // polling each second until the hut object is gone.
        float takeDownWait = Mathf.Max(240f, (foragerSite != null ? foragerSite.Plan.Count : 0) * 8f);
        for (wait = 0f; foragerHut != null && wait < takeDownWait; ++wait)
          yield return new WaitForSeconds(1f);
        bool gone = foragerHut == null;
        int flintBack = FlintIn(hallChest) - flintBefore;
        TownHallModule hallModule = hall.GetComponent<TownHallModule>();
        // Only the first 12 entries of the hall's saga are searched for a "takendown" entry.
        bool sagaTold = hallModule != null && hallModule.Saga.Page(0, 12).Any(e => e.Kind == "takendown");
        yield return new WaitForSeconds(2f);
        bool foragerJobless = forager != null && string.IsNullOrEmpty(forager.Record.Job);
        WorldScan.InvalidateDrops();
        // Counts new, non-piece drops within 8 m of where the hut stood whose prefab is one of its
        // materials. All of them must have been carried off.
        int leftLying = WorldScan.Drops().Count(d => d != null && !d.IsPiece() && !dropsBefore.Contains(d) && Vector3.Distance(d.transform.position, foragerSpot) < 8f && materials.Contains(Utils.GetPrefabName(d.gameObject)));
        Check($"Take down: a stranger is refused ({takeDownRefused}), yours can be cancelled ({cancelled}) and is ordered ({ordered}); the builder takes it down (gone {gone}), its chest's 5 Flint reach the Town Hall ({flintBack}), the saga tells it ({sagaTold}), its forager {(forager != null ? forager.CitizenName : "none")} is jobless ({foragerJobless}), materials left lying there: {leftLying}", takeDownRefused && cancelled && ordered && gone && flintBack == 5 && sagaTold && foragerJobless && leftLying == 0);
      }
      finally
      {
        // Runs on normal end, on yield break and on an exception, putting back the clock and the
        // newcomer setting.
        EnvMan.instance.m_debugTimeOfDay = false;
        ColonyConfig.NewcomersWalkIn.Value = walkIn;
      }

      Log.Event($"vc_workertest: done — {WorkerTest.s_pass} passed, {WorkerTest.s_fail} failed");
      player.Message(MessageHud.MessageType.Center, $"vc_workertest: {WorkerTest.s_pass} passed, {WorkerTest.s_fail} failed", 0, null, false);
      // With keep set, everything placed stays in the world for inspection.
      if (keep)
        yield break;
      // Removes only settlers that arrived during the run, using the ids taken at the start.
      // ToList copies the list first.
      foreach (Citizen citizen in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
        Remove(citizen.gameObject);
      foreach (GameObject left in spawned.Where(m => m != null))
        Remove(left);
      if (farm != null)
      {
        Vector3 farmAt = farm.transform.position;
        // Plants within 25 m of the Farm on the ground plane, and carrot pickables grown from
        // them, are removed before the Farm itself.
        foreach (Plant plant in WorldScan.Plants().Where(pl => pl != null && Utils.DistanceXZ(pl.transform.position, farmAt) < 25f).ToList())
          Remove(plant.gameObject);
        foreach (Pickable pickable in WorldScan.Pickables().Where(pk => pk != null && Utils.GetPrefabName(pk.gameObject) == "Pickable_Carrot" && Utils.DistanceXZ(pk.transform.position, farmAt) < 25f).ToList())
          Remove(pickable.gameObject);
        Remove(farm.gameObject);
      }
      if (lumberHut != null)
        Remove(lumberHut.gameObject);
      if (builderHut != null)
        Remove(builderHut.gameObject);
      if (foragerHut != null)
        Remove(foragerHut.gameObject);
      // The Town Hall is removed last, after every hut of its colony.
      if (hall != null)
        Remove(hall.gameObject);
      Log.Event("vc_workertest: cleaned up");
    }
  }
}
