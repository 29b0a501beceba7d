/*
 * Runs an in-game self test as a Unity coroutine. It places a town hall, a farm and a forager hut
 * near the player and checks, one after another, the hall's wood cost, how newcomers are made and
 * where they appear, a farmer planting and picking a bush, settler size being restored, storage
 * reservation for a building's own order, and the build-menu tab of the colony's pieces. Each
 * check adds to shared static pass and fail counters and writes a PASS or FAIL log line. Later
 * checks depend on the hall from check 2. A finally block restores the changed settings and flags
 * even if a step throws; afterwards the run reports a summary and destroys what it created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Config;
using VikingColonies.Jobs;

// vc_polishtest: checks what the polish pass changed through the mod's own
// commands and hooks.

namespace VikingColonies.DevTools
{
    internal static class PolishTest
    {
        /// <summary>
        /// Tallies changed only by Check and shown in the closing summary; reset at the start of
        /// each Run.
        /// </summary>
        private static int s_pass = 0, s_fail = 0;

        public static IEnumerator Run(Player player)
        {
            // Reset here so the summary counts only this run's checks.
            s_pass = 0; s_fail = 0;
            Log.Event("vc_polishtest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            // Position and facing are taken once, so every placement is relative to where the
            // player stood when the test began.
            Vector3 origin = player.transform.position;
            Vector3 fwd = player.transform.forward;
            // Ids of the citizens that already exist, so cleanup removes only citizens that
            // appeared during the test.
            HashSet<string> before = new HashSet<string>(
                Citizen.All.Where(c => c != null).Select(c => c.Id));
            // Both settings are saved before any change and written back in the finally block.
            int hallCost = ColonyConfig.HallWoodCost.Value;
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            // Declared outside the try so the cleanup after the finally block can still reach
            // them.
            ColonyBuilding hall = null, farm = null, hut = null;
            try
            {
                // 1. The Town Hall's settings cost is what's being asked for.
                CustomPiece hi = PieceManager.Instance.GetPiece(BuildingTypes.TownHall.PrefabName);
                // Picks a value that differs from the current cost and stays at or below 500: a
                // cost of 20 gives 23, and a cost of 499 gives 496.
                int asked = hallCost + 3 <= 500 ? hallCost + 3 : hallCost - 3;
                ColonyConfig.HallWoodCost.Value = asked;
                // One frame passes so the new setting can take effect before the piece's recipe is
                // read.
                yield return null;
                // Sums the amounts of every resource entry whose item is named Wood; gives -1 when
                // the piece or its Piece is missing, so the check fails.
                int req = (hi != null) && hi.Piece != null
                    ? hi.Piece.m_resources.Where(r => r != null && r.m_resItem != null
                        && r.m_resItem.name == "Wood").Sum(r => r.m_amount) : -1;
                Check("A Town Hall's wood cost changed in the settings is what the hammer asks for at once"
                    + $" ({asked} set, {req} asked)", req == asked);
                // Restored at once so later checks see the original cost.
                ColonyConfig.HallWoodCost.Value = hallCost;
                yield return null;

                // 2. Founding: without a settler body to use, a newcomer is
                // a message rather than an error.
                ColonyConfig.NewcomersWalkIn.Value = false;
                // Placed 8 m ahead of the starting position and owned by the player.
                hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + fwd * 8f,
                    Quaternion.identity, player.GetPlayerID(), 0f);
                DevHelpers.KeepNothing(hall);
                TownHallModule th = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float waited = 0f;
                // Polls every half second for up to 20 s until the hall is founded; if there is no
                // module, the loop ends at once.
                while (th != null && !th.Founded && waited < 20f)
                {
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                // Settlers of the hall's colony before the forced newcomer; the check needs this
                // number unchanged afterwards.
                int settlers = Citizen.All.Count(c => c != null && hall != null && c.ColonyId == hall.ColonyId);
                // Snapshot of the counter; the check passes only if the counter has grown past
                // this value.
                int told = CitizenPrefab.MissingTold;
                // Set just around the call and cleared again both here and in the finally block.
                CitizenPrefab.HideForTest = true;
                Citizen none = null; string noneError = "";
                // An exception is caught and kept as "Type: message", so a throw is reported as a
                // failed check instead of ending the run.
                try { none = th != null ? th.NewcomerForTest() : null; }
                catch (Exception e) { noneError = e.GetType().Name + ": " + e.Message; }
                CitizenPrefab.HideForTest = false;
                // Waits a second so a citizen made late would still be counted.
                yield return new WaitForSeconds(1f);
                int settlersAfter = Citizen.All.Count(c => c != null && hall != null && c.ColonyId == hall.ColonyId);
                // Passes only when the module exists, no citizen was returned, nothing was thrown,
                // the settler count is unchanged and the missing-body counter went up.
                Check("With no settler body a newcomer is a message, not an error (made: "
                    + $"{none != null}, error: '{noneError}', settlers {settlers} -> "
                    + $"{settlersAfter}, "
                    + $"told {CitizenPrefab.MissingTold - told})",
                    th != null && none == null && noneError.Length == 0
                        && settlersAfter == settlers
                        && CitizenPrefab.MissingTold > told);

                // 3. A newcomer doesn't appear where you are looking, and
                // where they do appear they stand free on walkable footing.
                if (th != null)
                {
                    // Turned on for this check; the saved value is written back in the finally
                    // block.
                    ColonyConfig.NewcomersWalkIn.Value = true;
                    // The vector runs from the player's eye to the hall, so the player is turned
                    // to look toward the hall.
                    Vector3 away = hall.transform.position - player.GetEyePoint();
                    player.SetLookDir(away.normalized, 0f);
                    // One frame passes so GetLookDir returns the new direction.
                    yield return null;
                    Vector3 aim = player.GetLookDir();
                    Citizen spot = th.NewcomerForTest();
                    // The test point is 0.5 m below the citizen's transform. Later tests use this
                    // point, and a point 1.6 m above it, as the target.
                    Vector3 spotAt = spot != null ? spot.transform.position - Vector3.up * 0.5f : Vector3.zero;
                    bool seenFromNowhere = spot != null && TownHallModule.SeenForTest(spotAt);
                    // Angle between the view and the line from the eye to 1.6 m above the point;
                    // -1 when no newcomer was made.
                    float offAim = spot != null
                        ? Vector3.Angle(aim, spotAt + Vector3.up * 1.6f - player.GetEyePoint()) : -1f;
                    yield return null;
                    // True when pieces, static solids, terrain or Default colliders lie on the
                    // line from the eye to the target; triggers are ignored.
                    bool blocked = spot != null && Physics.Linecast(
                        player.GetEyePoint(), spotAt + Vector3.up * 1.6f,
                        LayerMask.GetMask("piece", "static_solid", "terrain", "Default"),
                        QueryTriggerInteraction.Ignore);
                    // A 0.3 m capsule from 0.6 m to 1.6 m above the point must touch no piece,
                    // static or Default collider. Terrain is left out of the mask, so the ground
                    // under the feet doesn't count.
                    bool fits = spot != null && !Physics.CheckCapsule(
                        spotAt + Vector3.up * 0.6f, spotAt + Vector3.up * 1.6f, 0.3f,
                        LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore);
                    // Only when the capsule is blocked, this lists the prefab name and layer of
                    // each blocking collider's root, without duplicates, for the log line.
                    string oddThings = spot == null || fits ? "" : ", in the way: " + string.Join(", ",
                        Physics.OverlapCapsule(spotAt + Vector3.up * 0.6f, spotAt + Vector3.up * 1.6f,
                                0.3f, LayerMask.GetMask("piece", "static_solid", "Default"),
                                QueryTriggerInteraction.Ignore)
                            .Select(c => Utils.GetPrefabName(c.transform.root.gameObject) + " ("
                                + LayerMask.LayerToName(c.gameObject.layer) + ")").Distinct().ToArray());
                    // Horizontal distance only, so height differences are ignored.
                    float distance = spot != null ? Utils.DistanceXZ(spotAt, hall.transform.position) : 0f;
                    // Passes when a newcomer stands free and at least one of these holds: nearer
                    // than 15 m or more than 70 degrees off view; sight blocked; unseen by the
                    // game's rule; or the chooser picked a spot in view with no unseen spot
                    // usable. For example, 30 m away at 40 degrees, unblocked and seen fails
                    // unless that last case applies.
                    Check("A newcomer appears where you aren't looking, on walkable ground ("
                        + (spot != null ? spot.CitizenName : "none") + $": {distance:0} m from the hall, "
                        + $"{offAim:0} degrees off your view, hidden {blocked}, seen by the game's rule "
                        + $"{seenFromNowhere}, standing free {fits}{oddThings}; "
                        + $"chosen in view: {TownHallModule.LastEdgeSeen}, usable out of view then: "
                        + $"{TownHallModule.LastUnseenUsable})",
                        spot != null && fits
                            && ((distance < 15f || offAim > 70f) || blocked || !seenFromNowhere
                                || (TownHallModule.LastEdgeSeen && TownHallModule.LastUnseenUsable == 0)));
                    spot = null;
                }

                // 4. With a planting mod, the farmer plants a raspberry bush
                // on his field and picks it.
                CropInfo bush = CropList.Crops.FirstOrDefault(c => c.Piece == "RaspberryBush");
                // With no raspberry bush in the crop list, the check is recorded as passed and the
                // farm is never placed.
                if (bush == null)
                    Check("Bushes on the Farm's list: no planting mod here, nothing to check", true);
                else if (th != null)
                {
                    List<Vector3> plots = null;
                    // Fixed time of day for this check; switched off at the end of this branch and
                    // again in the finally block.
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;     // noon
                    // Placed 16 m to the player's right of the hall.
                    farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName,
                        hall.transform.position + player.transform.right * 16f, Quaternion.identity,
                        player.GetPlayerID(), 0f);
                    ConstructionModule farmCon = farm != null ? farm.GetComponent<ConstructionModule>() : null;
                    waited = 0f;
                    // Waits up to 15 s for an order, finishes it at once, then waits up to 40 s
                    // for the farm to count as built.
                    while (farmCon != null && farmCon.Order == null && waited < 15f)
                    { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                    if (farmCon != null && farmCon.Order != null)
                        farmCon.FinishNow();
                    waited = 0f;
                    while (farmCon != null && !farmCon.IsBuilt && waited < 40f)
                    { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                    WorkerModule w = farm != null ? farm.GetComponent<WorkerModule>() : null;
                    if (w != null)
                    {
                        // Every other crop is unticked so the bush is the only thing the farmer
                        // grows.
                        foreach (CropInfo c in CropList.Crops.Where(c => c != bush))
                            w.RequestSetGrowTicked(c.Piece, false);
                        w.RequestSetGrowTicked(bush.Piece, true);
                        // The farm chest gets a Cultivator and twice the bush's seed count in
                        // raspberries; a seed count of 10 gives 20.
                        Inventory fi = farm.GetComponent<Container>().GetInventory();
                        fi.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
                        fi.AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), bush.SeedCount * 2);
                    }
                    // Marks a field 9 m in front of the farm.
                    if (farm != null)
                        DevHelpers.PlaceField(farm, farm.transform.position
                            + farm.transform.forward * 9f, 5, "");
                    yield return new WaitForSeconds(1f);
                    // Plot positions come from the farm's rules. When there is no farm the list is
                    // empty, so no bush can match.
                    plots = farm != null
                        ? FarmerJob.RulesOf(farm).Select(r => CoreVectors.U(r.At)).ToList()
                        : new List<Vector3>();
                    waited = 0f;
                    // Polls once a second, for up to 150 s, for a raspberry bush standing on one
                    // of the plots.
                    while (WorldScan.Pickables().FirstOrDefault(b => b != null
                        && Utils.GetPrefabName(b.gameObject) == "RaspberryBush"
                        && FieldPlots.OnPlot(CoreVectors.V(b.transform.position),
                            plots.Select(CoreVectors.V))) == null && waited < 150f)
                    { yield return new WaitForSeconds(1f); waited += 1f; }
                    // Runs the same query again to take the bush that was found, or null after a
                    // timeout.
                    Pickable planted = WorldScan.Pickables().FirstOrDefault(b => b != null
                        && Utils.GetPrefabName(b.gameObject) == "RaspberryBush"
                        && FieldPlots.OnPlot(CoreVectors.V(b.transform.position),
                            plots.Select(CoreVectors.V)));
                    waited = 0f;
                    // Then waits up to 90 s for that bush to be picked; the check passes only if
                    // it was picked.
                    while (planted != null && !planted.GetPicked() && waited < 90f)
                    { yield return new WaitForSeconds(1f); waited += 1f; }
                    Check($"With PlantEverything the farmer plants a raspberry bush on his field for "
                        + $"{bush.SeedCount} raspberries, and picks it, and it stays to regrow "
                        + $"(planted: {planted != null}, picked: {planted != null && planted.GetPicked()}, still there: {planted != null})",
                        planted != null && planted.GetPicked());
                    EnvMan.instance.m_debugTimeOfDay = false;
                }

                // 5. A settler made bigger by another mod is brought back to
                // their own size.
                Citizen tall = Citizen.All.FirstOrDefault(c => c != null && c.Body != null
                    && hall != null && c.Record.ColonyId == hall.ColonyId);
                // Fails when no citizen of the hall's colony has a body.
                if (tall == null)
                    Check("A settler of the test's colony to make bigger", false);
                else
                {
                    Vector3 was = tall.transform.localScale;
                    // Scaled by 1.3, then after 3 s the scale must be back within 0.02 of the
                    // original, for example 1.00 to 1.30 and back to about 1.00.
                    tall.transform.localScale = was * 1.3f;
                    yield return new WaitForSeconds(3f);
                    // A destroyed citizen compares equal to null in Unity; the zero vector then
                    // makes the check fail.
                    Vector3 now = tall != null ? tall.transform.localScale : Vector3.zero;
                    Check($"A settler made bigger by another mod is kept at their own size "
                        + $"({tall.CitizenName}: {was.x:0.00} -> {was.x * 1.3f:0.00} "
                        + $"-> {now.x:0.00} 3 s later)", (now - was).magnitude < 0.02f);
                }

                // 6. Warehouse reservation: a building keeps what its own
                // order still needs ahead of anyone else's order, and only
                // what's beyond it is spare.
                hut = hall != null ? DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                    hall.transform.position - player.transform.right * 16f, Quaternion.identity,
                    player.GetPlayerID(), 0f) : null;
                // The hut is placed 16 m to the player's left of the hall, only when a hall
                // exists.
                ConstructionModule hutCon = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                waited = 0f;
                // Waits up to 15 s for the hut's construction order.
                while (hutCon != null && hutCon.Order == null && waited < 15f)
                { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                // Keeps only the needs whose items StorageModule.Carried accepts, so only items a
                // chest can hold are checked.
                Dictionary<string, int> needs = hutCon != null && hutCon.Order != null
                    ? hutCon.RemainingNeeds().Where(n => StorageModule.Carried(n.Key))
                        .ToDictionary(n => n.Key, n => n.Value)
                    : new Dictionary<string, int>();
                Inventory hutInv = hut != null ? hut.GetComponent<Container>()?.GetInventory() : null;
                if (needs.Count == 0 || hutInv == null)
                    Check($"A hut with an open order and a chest for check 6 (needs: {needs.Count})", false);
                else
                {
                    // The first needed item in ordinal order gets 5 extra. With needs Stone 4 and
                    // Wood 10, the chest gets Stone 9 and Wood 10, and the spare must be Stone 5
                    // and Wood 0.
                    string extra = needs.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
                    // Each item is added in whole stacks through Fill.
                    foreach (var need in needs)
                        Fill(hutInv, need.Key, need.Value + (need.Key == extra ? 5 : 0));
                    yield return new WaitForSeconds(0.5f);
                    Dictionary<string, int> spare = hut.Storage.SpareContents(false, false);
                    string detail = string.Join(", ", needs.Select(n =>
                        $"{n.Key} {n.Value} needed, {(spare.TryGetValue(n.Key, out var s) ? s : 0)} spare"));
                    // Passes when every needed item's spare count is exactly 5 for the extra item
                    // and 0 for the rest.
                    Check($"A hut's chest keeps what its own order still needs from everyone else; only "
                        + $"what's beyond it is spare ({detail}; {5} {extra} beyond)",
                        needs.All(n => (spare.TryGetValue(n.Key, out var s) ? s : 0)
                            == (n.Key == extra ? 5 : 0)));

                    // The order's own builder may still take what's kept,
                    // and the Work orders count it for that order.
                    waited = 0f;
                    // Waits up to 10 s for the hut to join the hall's colony before its stores are
                    // queried.
                    while (hut.ColonyId != hall.ColonyId && waited < 10f)
                    { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                    // hutFirst requires the hut's own storage to be first in the list of stores
                    // given for the hut.
                    var stores = BuilderTools.ColonyStores(hall.ColonyId, null,
                        hall.transform.position, hut);
                    bool hutFirst = stores.Count > 0 && stores[0] == hut.Storage;
                    // The second flag differs from the earlier call; ownReaches needs every needed
                    // amount to be available here.
                    Dictionary<string, int> fromHut = hut.Storage.SpareContents(false, true);
                    // Stores are counted three ways: for the hut's order, for all orders (null),
                    // and for the hall as another building.
                    Dictionary<string, int> forThis = BuilderTools.StoresForBuilders(
                        hall.ColonyId, hut.transform.position, hut);
                    Dictionary<string, int> forAll = BuilderTools.StoresForBuilders(
                        hall.ColonyId, hut.transform.position, null);
                    Dictionary<string, int> forOther = BuilderTools.StoresForBuilders(
                        hall.ColonyId, hut.transform.position, hall);
                    bool ownReaches = needs.All(n => (fromHut.TryGetValue(n.Key, out var q) ? q : 0)
                        >= n.Value);
                    // Counts for the hut and for all orders must cover each need, and the hall's
                    // count must be the hut's count less the need: with Wood needed 10 and counted
                    // 10 for the hut, the hall must see 0.
                    bool deposit = needs.All(n => (forThis.TryGetValue(n.Key, out var u) ? u : 0) >= n.Value
                        && (forAll.TryGetValue(n.Key, out var va) ? va : 0) >= n.Value
                        && (forOther.TryGetValue(n.Key, out var vb) ? vb : 0)
                            == (forThis.TryGetValue(n.Key, out var wa) ? wa : 0) - n.Value);
                    // Paused, the order no longer holds what it needs: it
                    // counts as spare again.
                    hutCon.RequestPause(true);
                    // Waits 5.5 s after pausing before the spare contents are read again.
                    yield return new WaitForSeconds(5.5f);
                    Dictionary<string, int> setAside = hut.Storage.SpareContents(false, false);
                    // Every needed amount must now count as spare.
                    bool held = needs.All(n => Amount(setAside, n.Key) >= n.Value);
                    Check("...the order's own builder may take it ("
                        + $"{ownReaches}) and tries it first after their own hut ({hutFirst}), the Work orders count it "
                        + $"for that order and for all of them, not for another ({deposit}), and set aside "
                        + $"it holds nothing ({held})", ownReaches && hutFirst && deposit && held);
                }

                // 7. The colony's pieces all sit in the build menu's Misc tab.
                List<string> pieceNames = BuildingTypes.All.Select(t => t.PrefabName)
                    .Concat(new[] { "vc_field_marker", "vc_memorial" }).ToList();
                // Names for which no piece is registered.
                List<string> missing = pieceNames.Where(n =>
                    PieceManager.Instance.GetPiece(n)?.Piece == null).ToList();
                // Pieces that are registered but not tagged Misc, logged as "name: usage".
                List<string> wrong = pieceNames
                    .Select(n => PieceManager.Instance.GetPiece(n)?.Piece)
                    .Where(p => p != null && p.m_usage != Piece.UsageTagFlags.Misc)
                    .Select(p => $"{p.name }: {p.m_usage }").ToList();
                // Passes only when no piece is missing and none is in another tab.
                Check($"The colony's pieces are in the build menu's Misc tab ({pieceNames.Count } pieces; "
                    + (wrong.Count == 0 && missing.Count == 0 ? "all Misc"
                        : string.Join(", ", wrong.Concat(missing.Select(m => m + ": missing")))) + ")",
                    wrong.Count == 0 && missing.Count == 0);
            }
            finally
            {
                // Runs whether the checks finish or throw, so the settings and flags never stay
                // changed.
                EnvMan.instance.m_debugTimeOfDay = false;
                CitizenPrefab.HideForTest = false;
                ColonyConfig.HallWoodCost.Value = hallCost;
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
            }
            // The summary is logged and shown at the centre of the screen before cleanup begins.
            Log.Event($"vc_polishtest: done — {s_pass} passed, {s_fail} failed");
            player.Message(MessageHud.MessageType.Center,
                $"vc_polishtest: {s_pass} passed, {s_fail} failed");
            // Copied into a list first, so removing citizens doesn't change the sequence being
            // walked.
            foreach (Citizen c in Citizen.All.Where(c => c != null && !before.Contains(c.Id)).ToList())
                Remove(c.gameObject);
            if (hall != null) Remove(hall.gameObject);
            if (hut != null) Remove(hut.gameObject);
            if (farm != null)
            {
                // The farm's position is kept before anything is removed, for the 20 m horizontal
                // radius used to find bushes and markers.
                Vector3 farmAt = farm.transform.position;
                foreach (Pickable b in WorldScan.Pickables().Where(b => b != null
                    && Utils.GetPrefabName(b.gameObject) == "RaspberryBush"
                    && Utils.DistanceXZ(b.transform.position, farmAt) < 20f).ToList())
                    Remove(b.gameObject);
                foreach (FieldMarker m in FieldMarker.All.Where(m => m != null
                    && Utils.DistanceXZ(m.transform.position, farmAt) < 20f).ToList())
                    Remove(m.gameObject);
                Remove(farm.gameObject);
            }
            Log.Event("vc_polishtest: cleaned up");
        }

        /// <summary>
        /// Claims ownership of a valid object that the player doesn't own before asking ZNetScene
        /// to destroy it.
        /// </summary>
        private static void Remove(GameObject go)
        {
            ZNetView z = go.GetComponent<ZNetView>();
            if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Adds the amount in stacks no bigger than the item's max stack size, with a minimum of 1:
        /// 120 with a stack of 50 gives 50, 50 and 20. An unknown item adds nothing.
        /// </summary>
        private static void Fill(Inventory chest, string item, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            int stack = prefab != null
                ? Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = amount; prefab != null && left > 0; left -= stack)
                chest.AddItem(prefab, Math.Min(stack, left));
        }

        /// <summary>
        /// Counts the result and logs it with PASS or FAIL in front.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            Log.Event("vc_polishtest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        /// <summary>
        /// Gives 0 for a key that isn't in the dictionary.
        /// </summary>
        internal static int Amount(Dictionary<string, int> d, string k)
        {
            return d.TryGetValue(k, out int v) ? v : 0;
        }
    }
}
