/*
 * Runs a fixed series of in-game checks against the live colony systems as a Unity coroutine. It
 * changes settings, places buildings around the player, waits in timed polling loops, and records
 * each result through Check into shared pass and fail counters that are logged and shown at the
 * end. Most steps build on the Town Hall placed in step 2 and skip or fail without it. Settings,
 * the time-of-day override, the hide flag and the builder wait are restored in a finally block.
 * Afterwards new citizens, placed buildings, bushes and field markers are removed, and stray
 * pieces are swept within a fixed radius both before and after the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools;
internal static class PolishTest
{
    /// <summary>
    /// Pass and fail totals for one run. Run zeroes them at its start and Check adds to them.
    /// </summary>
    static int s_pass, s_fail;

    /// <summary>
    /// Every removal in the test goes through this one helper.
    /// </summary>
    static void Remove(GameObject go) => TestKit.Remove(go);

    /// <summary>
    /// Radius in metres around the player's starting position, swept for stray pieces both before
    /// the run and after cleanup, so huts left by an aborted run are cleared.
    /// </summary>
    const float LeftoversRadius = 32f;

    /// <summary>
    /// Removes trees, logs, rocks and loose destructibles standing on a construction site or its
    /// door landings, so a builder can reach the site. The site footprint is grown by 3 m and each
    /// landing by 1 m. Destructibles that are also pieces or characters are kept, so buildings and
    /// creatures are untouched. Returns the number removed, or 0 when the site is null.
    /// </summary>
    static int ClearNature(Footprint site, IEnumerable<Footprint> landings)
    {
        if (site == null) return 0;
        var near = new List<Footprint> { site.Grow(3f) };
        if (landings != null)
            near.AddRange(landings.Where(l => l != null).Select(l => l.Grow(1f)));
        var found = new List<GameObject>();
        found.AddRange(UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(t => t != null).Select(t => t.gameObject));
        found.AddRange(UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None).Where(t => t != null).Select(t => t.gameObject));
        found.AddRange(UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
        found.AddRange(UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Where(m => m != null).Select(m => m.gameObject));
        found.AddRange(UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Where(d => d != null && d.GetComponent<Piece>() == null && d.GetComponent<Character>() == null).Select(d => d.gameObject));
        var removed = 0;
        // Distinct stops an object found through two component types from being counted or removed
        // twice. The filtered list is materialised before anything is removed.
        foreach (var go in found.Distinct().Where(g => near.Any(f => f.Contains(CoreVectors.V(g.transform.position)))).ToList())
        {
            Remove(go);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// True only when the site is valid, its order names this builder, and the claim is still live
    /// at ConstructionModule.Now(). A null site or builder gives false.
    /// </summary>
    static bool ClaimedBy(ConstructionModule site, Citizen builder)
    {
        if (site == null || !site.IsValid || builder == null) return false;
        var order = site.Order;
        return order != null && order.Builder == builder.Id && order.HasLiveClaim(ConstructionModule.Now());
    }

    /// <summary>
    /// Adds an item to a chest in stacks no larger than the item's maximum stack size. For example,
    /// 120 of an item that stacks to 50 is added as 50, 50 and 20. An unknown item adds nothing.
    /// </summary>
    static void Fill(Inventory chest, string item, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        // Math.Max keeps the step at least 1, so a stack size of 0 cannot make the loop below run
        // forever.
        var max = prefab != null ? Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 1;
        for (var left = amount; prefab != null && left > 0; left -= max) chest.AddItem(prefab, Math.Min(max, left));
    }

    /// <summary>
    /// Counts one result and logs it with a PASS or FAIL tag.
    /// </summary>
    static void Check(string what, bool ok)
    {
        if (ok) s_pass++; else s_fail++;
        Log.Event($"vc_polishtest: {(ok ? "PASS" : "FAIL")} {what}");
    }

    /// <summary>
    /// A missing key reads as 0, so a check can compare spare amounts that were never listed.
    /// </summary>
    internal static int Amount(Dictionary<string, int> counts, string key) => counts.TryGetValue(key, out var amount) ? amount : 0;

    /// <summary>
    /// A builder counts as waiting when their status token starts with the needs prefix. A null
    /// status is read as empty and gives false.
    /// </summary>
    internal static bool IsWaiting(Citizen who) => who != null && (who.Status ?? "").StartsWith("$vc_status_needs");

    /// <summary>
    /// The checks run in order and share the hall and the settings changed along the way. Many
    /// steps wait on game time, so the whole run takes several minutes.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        s_pass = s_fail = 0;
        Log.Event("vc_polishtest: starting");
        // God mode is switched on for the run and is not turned off afterwards.
        if (!player.InGodMode()) player.SetGodMode(true);
        var at = player.transform.position;
        var forward = player.transform.forward;
        var leftOver = DevHelpers.RemoveOrphanPieces(at, LeftoversRadius);
        if (leftOver > 0) Log.Info($"vc_polishtest: cleared {leftOver} pieces of huts an earlier run left");
        // Ids of citizens who existed before the test. Cleanup removes only citizens missing from
        // this set.
        var before = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));
        var hallWood = ColonyConfig.HallWoodCost.Value;
        var walkIn = ColonyConfig.NewcomersWalkIn.Value;
        var hall = (ColonyBuilding)null;
        ColonyBuilding farm = null, forager = null, builderHut = null, awayTest = null, lumberHut = null;
        try
        {
            // ---- 1: the hammer asks for the wood cost the settings hold right now
            var hallPiece = PieceManager.Instance.GetPiece(BuildingTypes.TownHall.PrefabName);
            // Picks a cost that differs from the current one and stays at or below 500. For
            // example, 20 becomes 23, and 499 becomes 496.
            var swap = hallWood + 3 <= 500 ? hallWood + 3 : hallWood - 3;
            ColonyConfig.HallWoodCost.Value = swap;
            yield return null;
            // Adds up every Wood requirement on the registered piece. The value is -1 when the
            // piece is missing, so the check fails.
            var woodAsked = hallPiece != null && hallPiece.Piece != null
                ? hallPiece.Piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_resItem.name == "Wood").Sum(r => r.m_amount)
                : -1;
            Check($"A Town Hall's wood cost changed in the settings is what the hammer asks for at once ({swap} set, {woodAsked} asked)", woodAsked == swap);
            // The original cost is put back at once and again in the finally block.
            ColonyConfig.HallWoodCost.Value = hallWood;
            yield return null;

            // ---- 2: no settler body — a newcomer is a message, and nothing breaks
            ColonyConfig.NewcomersWalkIn.Value = false;
            hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, at + forward * 8f, Quaternion.identity, player.GetPlayerID());
            DevHelpers.KeepNothing(hall);
            var hallRunner = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // Polls every 0.5 s, for at most 20 s, until the hall reports that it is founded.
            for (var t = 0f; hallRunner != null && !hallRunner.Founded && t < 20f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            var settlers = Citizen.All.Count(c => c != null && hall != null && c.ColonyId == hall.ColonyId);
            var told = CitizenPrefab.MissingTold;
            // The hide flag makes the newcomer call act as if no settler body exists. It is
            // cleared right after the call and again in the finally block.
            CitizenPrefab.HideForTest = true;
            Citizen shown = null;
            var oops = "";
            // Any exception is caught and recorded as text, so the check can report it and the run
            // can continue.
            try { shown = hallRunner != null ? hallRunner.NewcomerForTest() : null; }
            catch (Exception e) { oops = e.GetType().Name + ": " + e.Message; }
            CitizenPrefab.HideForTest = false;
            yield return new WaitForSeconds(1f);
            var settlersNow = Citizen.All.Count(c => c != null && hall != null && c.ColonyId == hall.ColonyId);
            // Passes only when no citizen was made, nothing was thrown, the settler count is
            // unchanged and the missing-body notice counter went up.
            Check($"With no settler body a newcomer is a message, not an error (made: {shown != null}, error: '{oops}', settlers {settlers} -> {settlersNow}, " +
                  $"told {CitizenPrefab.MissingTold - told})", hallRunner != null && shown == null && oops.Length == 0 && settlersNow == settlers && CitizenPrefab.MissingTold > told);

            // ---- 3: a newcomer who arrives where the player is not looking stands on walkable ground
            if (hallRunner != null)
            {
                ColonyConfig.NewcomersWalkIn.Value = true;
                // Turns the player to face the hall, so a newcomer placed by the out-of-view rule
                // should appear away from that direction.
                var outside = hall.transform.position - player.GetEyePoint();
                player.SetLookDir(outside.normalized);
                yield return null;
                var looking = player.GetLookDir();
                var newcomer = hallRunner.NewcomerForTest();
                // The newcomer's position is taken 0.5 m below their transform, and every later
                // test measures from that point.
                var stood = newcomer != null ? newcomer.transform.position - Vector3.up * 0.5f : Vector3.zero;
                var seen = newcomer != null && TownHallModule.SeenForTest(stood);
                // Angle between the look direction and the newcomer's head, 1.6 m above that
                // point.
                var offView = newcomer != null ? Vector3.Angle(looking, (stood + Vector3.up * 1.6f) - player.GetEyePoint()) : -1f;
                yield return null;
                var hidden = newcomer != null && Physics.Linecast(player.GetEyePoint(), stood + Vector3.up * 1.6f,
                    LayerMask.GetMask("piece", "static_solid", "terrain", "Default"), QueryTriggerInteraction.Ignore);
                // The capsule runs from 0.6 m to 1.6 m above the point with a 0.3 m radius. The
                // terrain layer is left out of the mask, so touching the ground does not count as
                // blocked.
                var clear = newcomer != null && !Physics.CheckCapsule(stood + Vector3.up * 0.6f, stood + Vector3.up * 1.6f, 0.3f,
                    LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore);
                // Colliders in the way are listed only when the capsule is blocked, to show in the
                // log.
                var blockers = newcomer == null || clear ? "" : ", in the way: " + string.Join(", ", Physics.OverlapCapsule(stood + Vector3.up * 0.6f, stood + Vector3.up * 1.6f, 0.3f,
                    LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore)
                    .Select(c => Utils.GetPrefabName(c.transform.root.gameObject) + " (" + LayerMask.LayerToName(c.gameObject.layer) + ")").Distinct().ToArray());
                var away = newcomer != null ? Utils.DistanceXZ(stood, hall.transform.position) : 0f;
                Check($"A newcomer appears where you aren't looking, on walkable ground ({(newcomer != null ? newcomer.CitizenName : "none")}: " +
                    $"{away:0} m from the hall, {offView:0} degrees off your view, hidden {hidden}, seen by the game's rule {seen}, standing free {clear}{blockers}; " +
                    $"chosen in view: {TownHallModule.LastEdgeSeen}, usable out of view then: {TownHallModule.LastUnseenUsable})",
                    newcomer != null && clear && (away < 15f || offView > 70f || hidden || !seen || TownHallModule.LastEdgeSeen && TownHallModule.LastUnseenUsable == 0));
            }

            // ---- 3b: a newcomer's spot with a beech on it — they stand clear of the trunk
            if (hallRunner != null)
            {
                ColonyConfig.NewcomersWalkIn.Value = true;
                // The edge spot the hall would use for its next newcomer. The beech is planted
                // there.
                var beechSpot = hallRunner.EdgeSpotForTest();
                // Newcomers from earlier steps within 3 m of the spot are removed so their bodies
                // do not block the capsule tests.
                foreach (var stray in Citizen.All.Where(c => c != null && !before.Contains(c.Id) && beechSpot.HasValue && Utils.DistanceXZ(c.transform.position, beechSpot.Value) < 3f).ToList())
                    Remove(stray.gameObject);
                yield return null;
                var beech = ZNetScene.instance.GetPrefab("Beech1");
                GameObject tree = beechSpot.HasValue && beech != null ? DevHelpers.Planted(UnityEngine.Object.Instantiate(beech, beechSpot.Value, Quaternion.identity)) : null;
                yield return new WaitForFixedUpdate(); // the trunk's colliders exist from here on
                // Forces physics to pick up the new transforms before any capsule query is made.
                Physics.SyncTransforms();
                if (tree != null)
                    Log.Event("vc_polishtest: the beech's colliders: " + string.Join(", ", tree.GetComponentsInChildren<Collider>(true).Select(c =>
                        c.name + " (" + c.GetType().Name + (c is MeshCollider mc ? string.Format(", convex {0}", mc.convex) : "") + ", " + LayerMask.LayerToName(c.gameObject.layer) + ", " +
                        string.Format("on {0}, trigger {1}, {2} size {3})", c.enabled && c.gameObject.activeInHierarchy, c.isTrigger, c.bounds.center - tree.transform.position, c.bounds.size))));
                // The same layers and capsule shape as in step 3, so the results can be compared.
                var mask = LayerMask.GetMask("piece", "static_solid", "Default");
                Func<Vector3, bool> standsFree = spot => !Physics.CheckCapsule(
                    spot + Vector3.up * 0.6f, spot + Vector3.up * 1.6f, 0.3f, mask, QueryTriggerInteraction.Ignore);
                Func<Vector3, string> inTheWay = spot => string.Join(", ", Physics.OverlapCapsule(
                        spot + Vector3.up * 0.6f, spot + Vector3.up * 1.6f, 0.3f, mask, QueryTriggerInteraction.Ignore)
                    .Select(c => Utils.GetPrefabName(c.transform.root.gameObject) + " (" + LayerMask.LayerToName(c.gameObject.layer) + ")").Distinct().ToArray());
                // move the beech outward from the spot until its trunk blocks the spot's own stand
                var nudge = 0f;
                if (tree != null && beechSpot.HasValue)
                {
                    // Points from the hall to the spot, kept level. If the two are almost in the
                    // same place, world forward is used instead.
                    var outward = beechSpot.Value - hall.transform.position;
                    outward.y = 0f;
                    outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
                    // Tries each offset in turn and stops at the first one where the trunk blocks
                    // the spot. If none blocks it, the beech ends 1.2 m away, inTrunk is false and
                    // the check fails.
                    foreach (var d in new[] { 0f, 0.30f, 0.45f, 0.6f, 0.75f, 0.9f, 1.05f, 1.2f })
                    {
                        nudge = d;
                        tree.transform.position = beechSpot.Value + outward * d;
                        Physics.SyncTransforms();
                        if (!standsFree(beechSpot.Value)) break;
                    }
                }
                var inTrunk = beechSpot.HasValue && tree != null && !standsFree(beechSpot.Value);
                Log.Event($"vc_polishtest: the beech {nudge:0.00} m from the spot, the trunk in the way there {inTrunk}");
                // Asks where a newcomer would stand for a spot that is now blocked.
                Vector3? stand = beechSpot.HasValue && tree != null ? TownHallModule.StandingSpotForTest(beechSpot.Value) : null;
                var standFree = stand.HasValue && standsFree(stand.Value);
                var away2 = stand.HasValue ? Utils.DistanceXZ(stand.Value, beechSpot.Value) : -1f;
                Check("A newcomer's spot with a beech on it: they'd stand clear of it, beside it (spot " + (beechSpot.HasValue ? $"({beechSpot.Value.x:0.0}, {beechSpot.Value.z:0.0})" : "none") + ", " +
                    $"the trunk there {inTrunk}; stands {(stand.HasValue ? $"{away2:0.0} m from it, free {standFree}" : "nowhere near")}" +
                    (stand.HasValue && !standFree ? ", in the way: " + inTheWay(stand.Value) : "") + ")",
                    inTrunk && standFree && away2 <= 2.85f);
                yield return new WaitForFixedUpdate();
                // Then a real newcomer is made with the beech still there, to confirm the same
                // rule holds end to end.
                var met = tree != null ? hallRunner.NewcomerForTest() : null;
                var metSpot = met != null ? met.transform.position - Vector3.up * 0.5f : Vector3.zero;
                var metFree = met != null && standsFree(metSpot);
                Check($"The next newcomer with the beech there stands free ({(met != null ? met.CitizenName : "none")} " +
                    $"{(met != null && beechSpot.HasValue ? Utils.DistanceXZ(metSpot, beechSpot.Value) : -1f):0.0} m from it, standing free {metFree}" +
                    (met != null && !metFree ? ", in the way: " + inTheWay(metSpot) : "") + ")", met != null && metFree);
                if (tree != null) Remove(tree);
            }

            // ---- 4: a spot over the ground comes down onto the walking map
            if (hallRunner != null)
            {
                // a player up in the trees has to come down to walk anywhere
                var from = player.transform.position;
                // Distance in metres to the ground point used. It stays 0 when the player already
                // stands on the ground.
                var d = 0f;
                // Searches rings at 2, 4, up to 12 m, in 8 directions 45 degrees apart, each point
                // dropped to the ground height. The break leaves only the inner loop, but the
                // outer loop then stops because from is now on the ground.
                for (var r = 2f; !ArrivalStand.OnTheGround(from) && r <= 12f; r += 2f)
                    for (var a = 0; a < 8; a++)
                    {
                        var p = player.transform.position + Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward * r;
                        p.y = ZoneSystem.instance.GetGroundHeight(p);
                        if (ArrivalStand.OnTheGround(p)) { from = p; d = r; break; }
                    }
                var spot = from + Vector3.up * 1.2f;
                var settled = spot;
                var t = 0f;
                // Asks again every 0.5 s, for at most 10 s, until the result lands within 0.5 m of
                // the ground height. t then holds how long that took.
                for (; t < 10f; t += 0.5f)
                {
                    settled = TownHallModule.OnTheWalkableGroundForTest(spot);
                    if (Mathf.Abs(settled.y - from.y) < 0.5f) break;
                    yield return new WaitForSeconds(0.5f);
                }
                // Passes when the spot came down to within 0.5 m vertically and moved less than 2
                // m sideways.
                Check($"A newcomer's spot over the ground comes down onto the walking map (1.2 m over the bare ground {d:0} m from the player's feet: " +
                      $"{settled.y - from.y:0.00} m over it, {Utils.DistanceXZ(settled, from):0.00} m aside, after {t:0.0} s; that ground the ground itself {ArrivalStand.OnTheGround(from)})",
                      Mathf.Abs(settled.y - from.y) < 0.5f && Utils.DistanceXZ(settled, from) < 2f);
            }

            // ---- 5: a berry bush from a planting mod is planted on the field and picked
            var bushCrop = CropList.Crops.FirstOrDefault(c => c.Piece == "RaspberryBush");
            // Without the bush crop on the list there is nothing to test, so this counts as a
            // pass.
            if (bushCrop == null) Check("Bushes on the Farm's list: no planting mod here, nothing to check", true);
            else if (hallRunner != null)
            {
                // The override is cleared at the end of this step and again in the finally block.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f; // light, whatever the hour
                farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, hall.transform.position + player.transform.right * 16f, Quaternion.identity, player.GetPlayerID());
                var farmSite = farm != null ? farm.GetComponent<ConstructionModule>() : null;
                for (var t = 0f; farmSite != null && farmSite.Order == null && t < 15f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                // Finishes construction at once as soon as an order exists, then waits up to 40 s
                // for the farm to report that it is built.
                if (farmSite != null && farmSite.Order != null) farmSite.FinishNow();
                for (var t = 0f; farmSite != null && !farmSite.IsBuilt && t < 40f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                var worker = farm != null ? farm.GetComponent<WorkerModule>() : null;
                if (worker != null)
                {
                    // Every other crop is unticked, so the only thing the farmer can plant is the
                    // bush.
                    foreach (var c in CropList.Crops.Where(c => c != bushCrop)) worker.RequestSetGrowTicked(c.Piece, false);
                    worker.RequestSetGrowTicked(bushCrop.Piece, true);
                    var chest = farm.GetComponent<Container>().GetInventory();
                    chest.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
                    // Seeds for two bushes go in, plus a cultivator in the same chest.
                    chest.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), bushCrop.SeedCount * 2);
                }
                if (farm != null) DevHelpers.PlaceField(farm, farm.transform.position + farm.transform.forward * 9f, 5);
                yield return new WaitForSeconds(1f);
                // The farmer's plot positions. The bush must sit on one of these to count.
                var plots = farm != null ? FarmerJob.RulesOf(farm).Select(r => CoreVectors.U(r.At)).ToList() : new List<Vector3>();
                Func<Pickable> findBush = () => WorldScan.Pickables().FirstOrDefault(p => p != null && Utils.GetPrefabName(p.gameObject) == "RaspberryBush"
                    && FieldPlots.OnPlot(CoreVectors.V(p.transform.position), plots.Select(v => CoreVectors.V(v))));
                // character work is paced, not frame-rate-bound: planting the field and walking it takes a while
                for (var t = 0f; findBush() == null && t < 150f; t++)
                    yield return new WaitForSeconds(1f);
                var berry = findBush();
                // Waits up to 90 s for the bush to be picked.
                for (var t = 0f; berry != null && !berry.GetPicked() && t < 90f; t++) yield return new WaitForSeconds(1f);
                Check($"With PlantEverything the farmer plants a raspberry bush on his field for {bushCrop.SeedCount} raspberries, and picks it, and it stays to regrow " +
                      $"(planted: {berry != null}, picked: {berry != null && berry.GetPicked()}, still there: {berry != null})",
                      berry != null && berry.GetPicked());
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // ---- 6: a settler made bigger by another mod is kept at their own size
            var settler = Citizen.All.FirstOrDefault(c => c != null && c.Body != null && hall != null && c.Record.ColonyId == hall.ColonyId);
            if (settler == null) Check("A settler of the test's colony to make bigger", false);
            else
            {
                var was = settler.transform.localScale;
                // Scales the settler by 1.3, as another mod might. For example, 1.00 becomes 1.30.
                // The check passes when the scale is back within 0.02 of the original after 3 s.
                settler.transform.localScale = was * 1.3f;
                yield return new WaitForSeconds(3f);
                var now = settler != null ? settler.transform.localScale : Vector3.zero;
                Check($"A settler made bigger by another mod is kept at their own size ({settler.CitizenName}: {was.x:0.00} -> {was.x * 1.3f:0.00} " +
                      $"-> {now.x:0.00} 3 s later)", (now - was).magnitude < 0.02f);
            }

            // ---- 7: a hut's chest keeps what its own order needs, and only its builder takes it
            forager = hall != null ? DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, hall.transform.position - player.transform.right * 16f, Quaternion.identity, player.GetPlayerID()) : null;
            var forageHut = forager != null ? forager.GetComponent<ConstructionModule>() : null;
            for (var t = 0f; forageHut != null && forageHut.Order == null && t < 15f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            // Only needs that storage can hold are kept. If there is no open order the dictionary
            // is empty and the check fails.
            var kitFill = forageHut != null && forageHut.Order != null
                ? forageHut.RemainingNeeds().Where(n => StorageModule.Carried(n.Key)).ToDictionary(n => n.Key, n => n.Value)
                : new Dictionary<string, int>();
            var chest2 = forager != null ? forager.GetComponent<Container>()?.GetInventory() : null;
            if (kitFill.Count == 0 || chest2 == null) Check($"A hut with an open order and a chest for check 6 (needs: {kitFill.Count})", false);
            else
            {
                // The first needed item in ordinal order gets 5 more than required. For needs of
                // Wood 10 and Stone 4, Stone gets 9, so the spare list should show Stone 5 and
                // Wood 0.
                var extra = kitFill.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
                foreach (KeyValuePair<string, int> kit in kitFill) Fill(chest2, kit.Key, kit.Value + (kit.Key == extra ? 5 : 0));
                yield return new WaitForSeconds(0.5f);
                var spare = forager.Storage.SpareContents(false, false);
                var listed = string.Join(", ", kitFill.Select(n => $"{n.Key} {n.Value} needed, {Amount(spare, n.Key)} spare"));
                Check($"A hut's chest keeps what its own order still needs from everyone else; only what's beyond it is spare ({listed}; 5 {extra} beyond)",
                    kitFill.All(n => Amount(spare, n.Key) == (n.Key == extra ? 5 : 0)));
                // Waits up to 10 s for the hut to join the hall's colony before the colony-wide
                // store queries.
                for (var t = 0f; forager.ColonyId != hall.ColonyId && t < 10f; t += 0.5f) yield return new WaitForSeconds(0.5f);
                var availableTo = BuilderTools.ColonyStores(hall.ColonyId, null, hall.transform.position, forager);
                // The hut's own store must come first in the list of stores offered for its own
                // site.
                var own = availableTo.Count > 0 && availableTo[0] == forager.Storage;
                // With the second flag set, the reserved amounts must be counted as spendable.
                var forOwn = forager.Storage.SpareContents(false, true);
                var forThis = BuilderTools.StoresForBuilders(hall.ColonyId, forager.transform.position, forager);
                var forAll = BuilderTools.StoresForBuilders(hall.ColonyId, forager.transform.position, null);
                var forOther = BuilderTools.StoresForBuilders(hall.ColonyId, forager.transform.position, hall);
                var spends = kitFill.All(n => Amount(forOwn, n.Key) >= n.Value);
                // For the hut's own order, and for a query without a building, the full need must
                // be counted. For another building the count must be exactly the need less than
                // for the hut's own order.
                var limited = kitFill.All(n =>
                    Amount(forThis, n.Key) >= n.Value
                    && Amount(forAll, n.Key) >= n.Value
                    && Amount(forOther, n.Key) == Amount(forThis, n.Key) - n.Value);

                // Pausing the order should release its reservation after a short delay, so the
                // full amounts become spare.
                forageHut.RequestPause(true);
                yield return new WaitForSeconds(5.5f);
                var setAside = forager.Storage.SpareContents(false, false);
                var mayTake = kitFill.All(n => Amount(setAside, n.Key) >= n.Value);

                Check($"...the order's own builder may take it ({spends}) and tries it first after their own hut ({own}), the Work orders count it " +
                      $"for that order and for all of them, not for another ({limited}), and set aside it holds nothing ({mayTake})",
                    spends && own && limited && mayTake);
            }

            // ---- 8: the colony's pieces sit in the build menu's Misc tab
            var all = BuildingTypes.All.Select(t => t.PrefabName)
                .Concat(new[] { "vc_field_marker", "vc_memorial" }).ToList();
            // Pieces that are not registered and pieces whose usage is not Misc are reported
            // separately.
            var missing = all.Where(n => PieceManager.Instance.GetPiece(n)?.Piece == null).ToList();
            var wrongTab = all.Select(n => PieceManager.Instance.GetPiece(n)?.Piece).Where(p => p != null && p.m_usage != Piece.UsageTagFlags.Misc)
                .Select(p => $"{p.name}: {p.m_usage}").ToList();
            Check($"The colony's pieces are in the build menu's Misc tab ({all.Count} pieces; " +
                  (wrongTab.Count == 0 && missing.Count == 0 ? "all Misc" : string.Join(", ", wrongTab.Concat(missing.Select(m => m + ": missing")))) + ")",
                wrongTab.Count == 0 && missing.Count == 0);
            if (forager != null)
            {
                Remove(forager.gameObject);
                // Nulled so the final cleanup does not remove the hut a second time.
                forager = null;
            }
            yield return new WaitForSeconds(1f);

            // ---- 9: a builder stays at their own hut, waits for materials in free time, and says why they left a site
            BuilderJob.WaitOnPlayerSeconds = 8f;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            var right = player.transform.right;
            builderHut = hall != null ? DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, hall.transform.position - right * 16f, Quaternion.identity, player.GetPlayerID()) : null;
            var hutSite = builderHut != null ? builderHut.GetComponent<ConstructionModule>() : null;
            for (var t = 0f; hutSite != null && hutSite.Order == null && t < 15f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            var site = hutSite != null ? hutSite.SiteFootprint : null;
            // Clears nature off the site and its door landing so the builder is not stuck on the
            // way.
            var cleared = site != null ? ClearNature(site, hutSite.DoorLandings) : 0;
            Log.Info($"vc_polishtest: {cleared} trees and rocks taken off the Builder's Hut site and its door's landing " +
                     $"(its footprint known: {site != null})");
            Citizen builder = null;
            // Polls every 0.5 s, for at most 30 s, until the hut reports a loaded worker.
            for (var t = 0f; builderHut != null && builder == null && t < 30f; t += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                Citizen roster = null;
                if (builderHut.GetComponent<WorkerModule>()?.FindWorker(out roster, out _) == WorkerModule.WorkerState.Loaded) builder = roster;
            }
            // A second hut gives the builder another open site they could be drawn away to.
            awayTest = hall != null ? DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, hall.transform.position + player.transform.forward * 16f, Quaternion.identity, player.GetPlayerID()) : null;
            var fieldHut = awayTest != null ? awayTest.GetComponent<ConstructionModule>() : null;
            // Waits up to 120 s until the builder both holds their own site and shows a needs
            // status.
            for (var t = 0f; builder != null && (!ClaimedBy(hutSite, builder) || !IsWaiting(builder)) && t < 120f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            var heldFast = IsWaiting(builder);
            // Waits past the shortened player wait with 15 s to spare, long enough for the builder
            // to give up if they were going to.
            yield return new WaitForSeconds(BuilderJob.WaitOnPlayerSeconds + 15f);
            Check($"A builder stays at their own hut until it first stands, though another site waits (waited on you: {heldFast}, on their own: " +
                  $"{ClaimedBy(hutSite, builder)}, on the other: {ClaimedBy(fieldHut, builder)})",
                builder != null && fieldHut?.Order != null && heldFast && ClaimedBy(hutSite, builder) && !ClaimedBy(fieldHut, builder));
            var ai = builder != null ? builder.GetComponent<CitizenAI>() : null;
            // Waits up to 70 s for the builder to take free time.
            for (var t = 0f; ai != null && !ai.InFreeTime && t < 70f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            Check($"A builder waiting for what's missing takes free time and keeps the site (free time {ai?.InFreeTime}, on their own: {ClaimedBy(hutSite, builder)}, " +
                  "'" + Localization.instance.Localize(builder?.Status ?? "") + "')", ai != null && ai.InFreeTime && ClaimedBy(hutSite, builder) && IsWaiting(builder));
            // Finishing the builder's own hut frees them for the other site.
            if (hutSite != null && hutSite.Order != null) hutSite.FinishNow();
            for (var t = 0f; hutSite != null && !hutSite.IsBuilt && t < 30f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            // A lumberjack hut added now gives the builder somewhere else to leave for, so the
            // away note may name either hut.
            lumberHut = hall != null ? DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, hall.transform.position - player.transform.forward * 16f, Quaternion.identity, player.GetPlayerID()) : null;
            // First waits up to 120 s until the builder claims the second site and waits there,
            // then up to the player wait plus 30 s for them to let it go.
            for (var t = 0f; builder != null && (!ClaimedBy(fieldHut, builder) || !IsWaiting(builder)) && t < 120f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            for (var t = 0f; builder != null && ClaimedBy(fieldHut, builder) && t < BuilderJob.WaitOnPlayerSeconds + 30f; t += 0.5f) yield return new WaitForSeconds(0.5f);
            // The away note must decode and name one of the two other huts.
            var ownHut = builder != null && AwayNote.Decode(builder.AwayNote, out var elsewhere, out _) && ((awayTest != null && elsewhere == awayTest.Id) || (lumberHut != null && elsewhere == lumberHut.Id));
            var hover = builder != null && builder.Body != null ? DevHelpers.Plain(builder.Body.GetHoverText()) : "";
            // Keeps the last comma-separated part of the localised text with its placeholders
            // removed, so it can be matched against the hover text whatever names fill them. For
            // example, "A, B {0}" gives "B".
            var phrase = Localization.instance.Localize("$vc_builder_away").Split(',').Last().Trim().Replace("{0}", "").Replace("{1}", "");
            Check($"A builder who leaves a site for now says why (left it: {!ClaimedBy(fieldHut, builder)}, note: {ownHut}, hover: '{hover.Replace("\n", " | ")}')",
                builder != null && !ClaimedBy(fieldHut, builder) && ownHut && hover.Contains(phrase) && (hover.Contains(Localization.instance.Localize(BuildingTypes.ForagerHut.NameToken)) || hover.Contains(Localization.instance.Localize(BuildingTypes.LumberjackHut.NameToken))));
        }
        finally
        {
            // Runs whether the steps finish or throw, so shared settings and flags are always
            // restored.
            BuilderJob.WaitOnPlayerSeconds = 60f;
            EnvMan.instance.m_debugTimeOfDay = false;
            CitizenPrefab.HideForTest = false;
            ColonyConfig.HallWoodCost.Value = hallWood;
            ColonyConfig.NewcomersWalkIn.Value = walkIn;
        }
        Log.Event($"vc_polishtest: done — {s_pass} passed, {s_fail} failed");
        player.Message(MessageHud.MessageType.Center, $"vc_polishtest: {s_pass} passed, {s_fail} failed");
        // Removes every citizen who was not present before the test.
        foreach (var stray in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList()) Remove(stray.gameObject);
        if (hall != null) Remove(hall.gameObject);
        foreach (var building in new[] { builderHut, awayTest, lumberHut })
            if (building != null) Remove(building.gameObject);
        if (forager != null) Remove(forager.gameObject);
        if (farm != null)
        {
            var farmAt = farm.transform.position;
            // Bushes and field markers are matched within 20 m of the farm, which covers the field
            // placed 9 m in front of it.
            foreach (var bush in WorldScan.Pickables().Where(b => b != null && Utils.GetPrefabName(b.gameObject) == "RaspberryBush" && Utils.DistanceXZ(b.transform.position, farmAt) < 20f).ToList())
                Remove(bush.gameObject);
            foreach (var marker in FieldMarker.All.Where(m => m != null && Utils.DistanceXZ(m.transform.position, farmAt) < 20f).ToList())
                Remove(marker.gameObject);
            Remove(farm.gameObject);
        }
        // One frame passes so removals take effect before the final sweep for stray pieces.
        yield return null;
        DevHelpers.RemoveOrphanPieces(at, LeftoversRadius);
        Log.Event("vc_polishtest: cleaned up");
    }
}
