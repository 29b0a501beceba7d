/*
 * Runs as a Unity coroutine that sets up a colony with a finished builder's hut, then compares the
 * hut's current plan with its next-level plan to find the porch pole being replaced, a new
 * workbench and two kept floors. From those planned pieces, OnTop, CornerSpot and OnPole work out
 * clear spots for player-owned pieces, and PlaceOwn creates each one as the local player's. Run
 * then asks the site for upgrade verdicts, orders the upgrade and polls the order and its
 * put-backs until it is done. Check tallies results in the shared s_pass and s_fail counters,
 * which Run resets. Every created object goes into the made list, which the finally block removes
 * along with the changed settings.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    internal static class OwnPieceTest
    {
        /// <summary>
        /// Keeps valid pieces of the given prefab, sorts them by distance and returns the closest,
        /// but only if it lies within 0.5 units of near; otherwise it returns null. For example,
        /// candidates at 0.3 and 0.8 give the 0.3 one, and a lone candidate at 0.6 gives null.
        /// </summary>
        internal static PlannedPiece Nearest(IEnumerable<PlannedPiece> pieces, string prefab, Vector3 near)
        {
            return pieces.Where(p => p.IsValid && p.Prefab == prefab)
                .OrderBy(p => Vector3.Distance(p.Position.U(), near))
                .FirstOrDefault(p => Vector3.Distance(p.Position.U(), near) < 0.5f);
        }

        /// <summary>
        /// Gives the height at which the prefab's planned box rests 0.01 above the top of the
        /// floor's planned box, keeping the x and z of at. For example, a floor top of 0.6 and a
        /// prefab bottom of -0.1 when placed at height zero give 0.6 + 0.1 + 0.01 = 0.71.
        /// </summary>
        internal static Vector3 OnTop(PlannedPiece floor, string prefab, Vector3 at, Quaternion rotation)
        {
            float top = PiecePlacer.PlannedBox(floor).Max.Y;
            // A trial piece at height zero makes Min.Y the offset from the prefab's origin down to
            // its bottom, which is why it is subtracted.
            float bottom = PiecePlacer.PlannedBox(new PlannedPiece(0, prefab, new Vector3(at.x, 0f, at.z).V(), rotation.Q())).Min.Y;
            return new Vector3(at.x, top - bottom + 0.01f, at.z);
        }

        // A chest spot on the floor beside the pole, off every piece the new level builds and off the
        // old level's solid pieces; says whether it touches the pole.
        static Vector3 CornerSpot(PlannedPiece floor, PlannedPiece pole, List<PieceBox> built, List<PieceBox> oldSolid, Vector3 chestAt, out bool touches)
        {
            var poleBox = PiecePlacer.PlannedBox(pole);
            // Walks diagonally out from the pole in +x and +z, from 0.2 to just under 1.5 in steps
            // of 0.05, and takes the first spot that is clear. InTheWayOf is read as negative when
            // no box is in the way.
            for (float d = 0.2f; d < 1.5f; d += 0.05f)
            {
                var spot = OnTop(floor, "piece_chest_wood", pole.Position.U() + new Vector3(d, 0f, d), Quaternion.identity);
                var box = PiecePlacer.PlannedBox(new PlannedPiece(0, "piece_chest_wood", spot.V(), Quaternion.identity.Q()));
                if (!built.Any(b => OwnPieceRules.Touches(box, b)) && StorehouseRules.InTheWayOf(box, oldSolid) < 0)
                {
                    // Touching is only reported for a spot found by the search; the fallback
                    // always reports false.
                    touches = OwnPieceRules.Touches(box, poleBox);
                    return spot;
                }
            }
            touches = false;
            // Run passes the hut's position as chestAt, so the fallback is an offset from the hut
            // and is not checked against any box.
            return OnTop(floor, "piece_chest_wood", chestAt + new Vector3(-0.5f, 0f, 0.4f), Quaternion.identity);
        }

        // A spot on the pole's side, at the given height, that touches both the old and the new pole
        // and stays off the other new pieces and, if given, off clearOf.
        internal static Vector3 OnPole(string prefab, PlannedPiece pole, PieceBox oldBox, PieceBox newBox, List<PieceBox> built, float height, Quaternion rotation, PieceBox? clearOf, out bool fits)
        {
            var p = pole.Position.U();
            // The old pole goes into taken so the piece may touch the pole but never overlap it.
            var taken = new List<PieceBox> { oldBox };
            // Moves out along +z in 0.01 steps from 0.05 to just under 0.7, at height counted from
            // one unit below the pole's position. A height of 1.4 therefore puts the piece 0.4
            // above the pole's position.
            for (float d = 0.05f; d < 0.7f; d += 0.01f)
            {
                var pos = new Vector3(p.x, p.y - 1f + height, p.z + d);
                var box = PiecePlacer.PlannedBox(new PlannedPiece(0, prefab, pos.V(), rotation.Q()));
                // The spot must touch both the old and the new pole, so the piece hangs on the
                // pole being taken away and can also hang on its replacement. clearOf lets the
                // item stand keep off the torch.
                if (StorehouseRules.InTheWayOf(box, taken) < 0 && StorehouseRules.InTheWayOf(box, built) < 0
                    && OwnPieceRules.Touches(box, oldBox) && OwnPieceRules.Touches(box, newBox)
                    && (!clearOf.HasValue || !OwnPieceRules.Touches(box, clearOf.Value)))
                {
                    fits = true;
                    return pos;
                }
            }
            fits = false;
            // The fallback sits 0.3 out and is not checked, so callers rely on fits.
            return new Vector3(p.x, p.y - 1f + height, p.z + 0.3f);
        }

        internal static string NameOf(GameObject go)
        {
            // Returns the Piece's name token, which is what the upgrade verdicts report. A null
            // object or one without a Piece gives an empty string.
            return go == null ? "" : go.GetComponent<Piece>()?.m_name ?? "";
        }

        internal static Citizen Builder(ColonyBuilding hut)
        {
            // Takes the first living citizen of the hut's colony whose job is builder; it is null
            // until one exists.
            return Citizen.All.FirstOrDefault(c => c != null && c.ColonyId == hut.ColonyId && c.Record.Job == "builder");
        }

        internal static GameObject PlaceOwn(string prefabName, Vector3 at, Quaternion rotation, List<GameObject> made)
        {
            // An unknown prefab gives null, and Run's checks count that as a failure.
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, at, rotation);
            var piece = go.GetComponent<Piece>();
            // The creator is set only when there is a local player; that is what makes the piece
            // the player's and not part of any building plan.
            if (piece != null && Player.m_localPlayer != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID(), new Splatform.PlatformUserID());
            // Adding the object to made lets Run's finally block remove it, even after an early
            // stop.
            made.Add(go);
            return go;
        }

        internal static Vector3 OnGround(Vector3 p)
        {
            return new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);
        }

        // Adds the item one at a time; returns how many did not fit.
        internal static int Give(Inventory inventory, string item, int amount)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // Without an inventory or a known item nothing is added, and the whole amount is
            // returned as not fitting.
            if (inventory == null || prefab == null) return amount;
            int added = 0;
            while (added < amount && inventory.AddItem(prefab, 1)) added++;
            return amount - added;
        }

        /// <summary>
        /// The pass and fail tallies shared by Check and Run; Run resets them at its start.
        /// </summary>
        static int s_pass;
        static int s_fail;

        // How many of the item the inventory holds; -1 without an inventory.
        static int CountIn(Inventory items, string prefab)
        {
            // Sums the stack sizes of the entries whose drop prefab has that name. A null
            // inventory falls through the null-conditional to -1.
            return items?.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack) ?? -1;
        }

        internal static IEnumerator Finish(ConstructionModule site)
        {
            // Waits up to 15 s, in half-second steps, for the site to have an order, then forces
            // it finished. It then waits up to 40 s for the building to count as built. On a
            // timeout it simply returns, and the checks that follow catch the failure.
            float waited = 0f;
            while (site.Order == null && waited < 15f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            if (site.Order != null) site.FinishNow();
            waited = 0f;
            while (!site.IsBuilt && waited < 40f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
        }

        internal static void Remove(GameObject go)
        {
            TestKit.Remove(go);
        }

        static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            // Every result is logged with the same prefix, so a run can be followed in the log and
            // matches the final totals.
            Log.Event("vc_ownpiecetest: " + (ok ? "PASS" : "FAIL") + " " + what);
        }

        public static IEnumerator Run(Player player)
        {
            // The counters are static, so they are reset here; otherwise a second run would add to
            // the first.
            s_pass = s_fail = 0;
            Log.Event("vc_ownpiecetest: starting");
            // God mode and a fixed time of day keep monsters, damage and darkness from affecting
            // the builder during the long wait.
            bool godMode = player.InGodMode();
            if (!player.InGodMode()) player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            var me = player.transform.position;
            var rot = Quaternion.identity;
            long owner = player.GetPlayerID();
            var made = new List<GameObject>();
            // The walk-in setting is saved here and restored in the finally block, because the
            // test turns it off.
            bool walkIn = ColonyConfig.NewcomersWalkIn.Value;
            try
            {
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(me, 80f);

                // The Town Hall goes 14 units behind the player, and the hut later goes 10 units
                // ahead, so the two sites don't overlap.
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, me + Vector3.back * 14f, rot, owner);
                var hallMod = hall != null ? hall.GetComponent<TownHallModule>() : null;
                float waited = 0f;
                // Founding takes time, so this polls for up to 20 s before giving up.
                while (hallMod != null && !hallMod.Founded && waited < 20f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                if (hall == null || hallMod == null || !hallMod.Founded)
                { Check("A Town Hall is founded (hall " + (hall != null) + ")", false); yield break; }
                hall.SetLevel(2);
                var hallSite = hall.GetComponent<ConstructionModule>();
                waited = 0f;
                // The condition doesn't change inside the loop, so this is a fixed six-second
                // pause whenever the hall has a construction module.
                while (hallSite != null && waited < 6f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                if (hallSite != null && hallSite.Order != null && hallSite.Order.State != BuildState.Done)
                    yield return Finish(hallSite);

                var hallInventory = hall.GetComponent<Container>()?.GetInventory();
                var kit = new Dictionary<string, int>
                {
                    { "Hoe", 1 }, { "PickaxeAntler", 1 }, { "AxeFlint", 1 }, { "Stone", 100 },
                };
                // Tools and stone go into the hall's storage; whatever doesn't fit is ignored
                // here.
                foreach (var item in kit) Give(hallInventory, item.Key, item.Value);

                var hutSpot = OnGround(me + Vector3.forward * 10f);
                var hut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, hutSpot, rot, owner);
                waited = 0f;
                // Waits up to 15 s for the hut to join the hall's colony before its site is used.
                while (hut != null && hut.ColonyId != hall.ColonyId && waited < 15f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                var site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                if (site == null) { Check("A Builder's Hut is placed", false); yield break; }
                yield return Finish(site);
                yield return new WaitForSeconds(2f);

                // Mending first means the verdicts that follow start from an undamaged hut.
                site.MendNow();
                var hutAt = hut.transform.position;
                var oldPlan = site.Plan;
                var newPlan = site.NextLevelPlanForTest();
                if (newPlan == null) { Check("The Builder's Hut has a level-2 design", false); yield break; }
                // Build and TakeAway hold indices into the new and old plans; Kept is read here as
                // indices into the new plan.
                var diff = DesignDiff.Compare(oldPlan, newPlan);
                var built = diff.Build.Select(i => newPlan[i]).Where(p => p.IsValid).Select(p => PiecePlacer.PlannedBox(p)).ToList();
                // Floors are left out, so a piece standing on a floor is not counted as in the way
                // of it.
                var oldSolid = oldPlan.Where(p => p.IsValid && !p.Prefab.Contains("floor")).Select(p => PiecePlacer.PlannedBox(p)).ToList();
                // The replaced pole must be among the pieces taken away, and its replacement among
                // the pieces built, both near the same offset from the hut.
                var oldPole = Nearest(diff.TakeAway.Select(i => oldPlan[i]), "wood_pole2", hutAt + new Vector3(-1.2f, 1f, 3.65f));
                var newPole = Nearest(diff.Build.Select(i => newPlan[i]), "wood_pole_log", hutAt + new Vector3(-1.2f, 1f, 3.65f));
                var workbench = Nearest(diff.Build.Select(i => newPlan[i]), "piece_workbench", hutAt + new Vector3(-2.75f, 0f, 1.75f));
                var porchFloor = Nearest(diff.Kept.Select(i => newPlan[i]), "wood_floor", hutAt + new Vector3(3f, 0f, 2.4f));
                var cornerFloor = Nearest(diff.Kept.Select(i => newPlan[i]), "wood_floor", hutAt + new Vector3(-1f, 0f, 0.4f));
                var cornerPole = Nearest(diff.TakeAway.Select(i => oldPlan[i]), "wood_pole2", hutAt + new Vector3(-2f, 1f, -0.6f));
                // If any expected planned piece is missing, one failing check names which ones
                // were found, and the run stops.
                if (oldPole == null || newPole == null || workbench == null || porchFloor == null || cornerFloor == null || cornerPole == null)
                {
                    Check("The level-2 design replaces the porch pole and builds a workbench beside the hut (old pole " + (oldPole != null)
                        + ", new pole " + (newPole != null) + ", workbench " + (workbench != null) + ", floors " + (porchFloor != null)
                        + "/" + (cornerFloor != null) + ", corner pole " + (cornerPole != null) + ")", false);
                    yield break;
                }
                var oldBox = PiecePlacer.PlannedBox(oldPole);
                var newBox = PiecePlacer.PlannedBox(newPole);

                var benchRot = Quaternion.identity;
                // The bench is tried unturned on the kept porch floor. If it overlaps an old solid
                // piece, it is turned 90 degrees about the vertical axis and raised again; the
                // turned spot is not checked again.
                var benchAt = OnTop(porchFloor, "piece_bench01", hutAt + new Vector3(2.6f, 0f, 2.9f), benchRot);
                if (StorehouseRules.InTheWayOf(PiecePlacer.PlannedBox(new PlannedPiece(0, "piece_bench01", benchAt.V(), benchRot.Q())), oldSolid) >= 0)
                {
                    benchRot = Quaternion.Euler(0f, 90f, 0f);
                    benchAt = OnTop(porchFloor, "piece_bench01", hutAt + new Vector3(2.6f, 0f, 2.9f), benchRot);
                }
                var bench = PlaceOwn("piece_bench01", benchAt, benchRot, made);

                var chestAt = CornerSpot(cornerFloor, cornerPole, built, oldSolid, hutAt, out bool chestTouches);
                var chest = PlaceOwn("piece_chest_wood", chestAt, Quaternion.identity, made);
                var chestItems = chest != null ? chest.GetComponent<Container>()?.GetInventory() : null;
                // Ten stone in the chest lets the final check confirm that the chest keeps its
                // contents through the upgrade.
                Give(chestItems, "Stone", 10);

                // A fixed turn about the vertical axis, shared by the torch and the item stand so
                // that both face the same way off the pole.
                var onPole = new Quaternion(0f, 0.7071068f, 0f, -0.7071068f);
                var torchAt = OnPole("piece_walltorch", oldPole, oldBox, newBox, built, 1.4f, onPole, null, out bool torchFits);
                var torch = PlaceOwn("piece_walltorch", torchAt, onPole, made);
                string torchName = NameOf(torch);
                var torchView = torch != null ? torch.GetComponent<ZNetView>() : null;
                // The torch's fuel is set to 0.7 so the final check can tell a put-back torch with
                // its old fuel from a fresh one.
                if (torchView != null && torchView.IsValid()) torchView.GetZDO().Set(ZDOVars.s_fuel, 0.7f);
                // The torch's planned box is passed as clearOf so the item stand's spot keeps off
                // the torch.
                var torchBox = PiecePlacer.PlannedBox(new PlannedPiece(0, "piece_walltorch", torchAt.V(), onPole.Q()));
                // Only the stand's spot is found now; the stand itself is placed after the chest
                // in the workbench's way has been checked and removed.
                var standAt = OnPole("itemstand", oldPole, oldBox, newBox, built, 0.6f, onPole, torchBox, out bool standFits);

                var inWayAt = OnGround(workbench.Position.U());
                // A chest placed on the ground where the new workbench is planned gives the
                // upgrade a player piece in its way.
                var inTheWay = PlaceOwn("piece_chest_wood", inWayAt, Quaternion.identity, made);
                Log.Event("vc_ownpiecetest: the spots: bench " + benchAt + ", chest " + chestAt + " (touches the corner pole " + chestTouches
                    + "), torch " + torchAt + " (fits " + torchFits + "), item stand " + standAt + " (fits " + standFits
                    + "), in the new workbench's way " + inWayAt);
                yield return new WaitForSeconds(3f);

                Check("The player's pieces stand where they were put (bench " + (bench != null) + ", chest " + (chest != null)
                    + ", torch " + (torch != null) + ", chest on the ground " + (inTheWay != null) + "; torch and stand spots found "
                    + torchFits + "/" + standFits + ")",
                    bench != null && chest != null && torch != null && inTheWay != null && torchFits && standFits);

                // The verdict must be red for an own piece in the way, and it must carry the
                // chest's and the workbench's raw name tokens. Its line must also contain their
                // localized names.
                var inWayVerdict = site.PreviewUpgrade()?.Site;
                string inWayLine = inWayVerdict != null ? DevHelpers.Plain(SiteText.OwnPieceLine(inWayVerdict)) : "";
                string inWayName = NameOf(inTheWay);
                string workbenchName = ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<Piece>()?.m_name ?? "";
                string inWayShown = Localization.instance.Localize(inWayName);
                string workbenchShown = Localization.instance.Localize(workbenchName);
                Check("A chest where the new level's workbench goes makes the upgrade wait and is named ('" + inWayLine + "'; red "
                    + inWayVerdict?.Red + ", " + inWayVerdict?.OwnPiece + " " + inWayVerdict?.OwnPieceWhy + " of " + inWayVerdict?.OwnPieceNewPiece + ")",
                    inWayVerdict != null && inWayVerdict.Red == RedReason.OwnPiece && inWayVerdict.OwnPieceWhy == OwnPieceWhy.InTheWay
                    && inWayVerdict.OwnPiece == inWayName && inWayVerdict.OwnPieceNewPiece == workbenchName
                    && inWayLine.Contains(inWayShown) && inWayLine.Contains(workbenchShown));
                // The chest is removed so the next verdict is about the trophy alone.
                Remove(inTheWay);

                var stand = PlaceOwn("itemstand", standAt, onPole, made);
                string standName = NameOf(stand);
                var standView = stand != null ? stand.GetComponent<ZNetView>() : null;
                // Writing the trophy's hash to the stand's item variable makes it hold a trophy;
                // the two-second wait lets the stand pick that up.
                if (standView != null && standView.IsValid()) standView.GetZDO().Set(ZDOVars.s_item, "TrophyDeer".GetStableHashCode(), false);
                yield return new WaitForSeconds(2f);

                // The holder is used only to report whether the stand shows the trophy.
                var holder = stand != null ? stand.GetComponentInChildren<ItemStand>() : null;
                var trophyVerdict = site.PreviewUpgrade()?.Site;
                string trophyLine = trophyVerdict != null ? DevHelpers.Plain(SiteText.OwnPieceLine(trophyVerdict)) : "";
                Check("A trophy on the item stand on a replaced pole makes the upgrade wait, saying to take it off ('" + trophyLine + "'; red "
                    + trophyVerdict?.Red + ", " + trophyVerdict?.OwnPiece + " " + trophyVerdict?.OwnPieceWhy + "; the stand holds it "
                    + (holder != null && holder.HaveAttachment()) + ")",
                    trophyVerdict != null && trophyVerdict.Red == RedReason.OwnPiece && trophyVerdict.OwnPieceWhy == OwnPieceWhy.HasItem
                    && trophyVerdict.OwnPiece == NameOf(stand) && trophyLine.Contains(Localization.instance.Localize(NameOf(stand))));
                // An item hash of 0 empties the stand again.
                if (standView != null && standView.IsValid()) standView.GetZDO().Set(ZDOVars.s_item, 0, false);
                yield return new WaitForSeconds(2f);

                var clearVerdict = site.PreviewUpgrade()?.Site;
                string putBackLine = clearVerdict != null ? DevHelpers.Plain(SiteText.PutBackLine(clearVerdict)) : "";
                // With the trophy off, the verdict must not be red, and it must count two
                // put-backs: the torch and the stand.
                Check("With the trophy off the upgrade is green and says the builder puts back 2 of the player's pieces ('" + putBackLine
                    + "'; colour " + clearVerdict?.Colour + ", red " + clearVerdict?.Red + ", put-backs " + clearVerdict?.PutBacks + ")",
                    clearVerdict != null && clearVerdict.Colour != SiteColour.Red && clearVerdict.PutBacks == 2 && putBackLine.Contains("2"));

                // Wait for its builder, then order the upgrade and give the builder what the new level still needs
                // (what does not fit goes to the Town Hall).
                waited = 0f;
                Citizen builder = null;
                // The assignment inside the condition keeps the last lookup, so builder stays null
                // if none shows up within 60 s.
                while (waited < 60f && (builder = Builder(hut)) == null) { yield return new WaitForSeconds(1f); waited += 1f; }
                var builderItems = hut.GetComponent<Container>()?.GetInventory();

                site.RequestUpgrade();
                BuildOrderRecord upOrder = null;
                waited = 0f;
                while (waited < 20f)
                {
                    upOrder = site.Order;
                    // Only an unfinished order for level 2 counts, so an older finished order is
                    // not mistaken for the upgrade.
                    if (upOrder != null && upOrder.TargetLevel == 2 && upOrder.State != BuildState.Done) break;
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                bool ordered = upOrder != null && upOrder.TargetLevel == 2 && upOrder.State != BuildState.Done;
                if (ordered)
                    foreach (var need in site.RemainingNeeds())
                    {
                        // Each need is given with 20% extra, rounded up, so a need of 7 gives 7 +
                        // ceil(1.4) = 9; what doesn't fit goes to the hall.
                        int left = Give(builderItems, need.Key, need.Value + Mathf.CeilToInt(need.Value * 0.2f));
                        if (left > 0) Give(hallInventory, need.Key, left);
                    }
                // The put-backs are copied now, as the order stood when it was placed.
                var putBacks = ordered ? upOrder.PutBacks.ToList() : new List<PutBackRecord>();
                Check("The upgrade's order keeps the torch and the item stand to put back, the player's (ordered " + ordered
                    + ", builder " + (builder?.CitizenName ?? "none") + "; put-backs: "
                    + string.Join(", ", putBacks.Select(p => p.Prefab + " by " + p.Creator)) + ")",
                    ordered && builder != null && putBacks.Count == 2 && putBacks.All(p => p.Creator == owner)
                    && putBacks.Any(p => p.Prefab == "piece_walltorch") && putBacks.Any(p => p.Prefab == "itemstand"));
                // Without an order nothing more can be watched, so the run stops here.
                if (!ordered) { Check("The upgrade is ordered", false); yield break; }

                // The porch pole is replaced at some point in the middle of it: the builder takes the
                // torch and the item stand down first, and puts them back once the new pole stands.
                string sawTakingDown = null;
                var sawStanding = new Dictionary<int, bool>();
                // The take-down moment is only recorded if the old pole was standing when watching
                // began.
                bool sawPoleDown = PiecePlacer.FindStanding(oldPole) != null;
                waited = 0f;
                // Polls every half second for up to 4000 s; the loop ends early if the order
                // disappears or is done with the hut at level 2.
                while (waited < 4000f)
                {
                    var tick = site.Order;
                    if (tick == null) break;
                    // On the first tick where the old pole is gone, the put-back states are
                    // recorded; the check expects both to be Down by then.
                    if (sawTakingDown == null && sawPoleDown && PiecePlacer.FindStanding(oldPole) == null)
                        sawTakingDown = string.Join("/", tick.PutBacks.Select(p => p.State.ToString()));
                    // The first time each put-back reaches Back, the loop records whether the new
                    // pole was standing at that moment.
                    for (int i = 0; i < tick.PutBacks.Count; i++)
                        if (tick.PutBacks[i].State == PutBackState.Back && !sawStanding.ContainsKey(i))
                            sawStanding[i] = PiecePlacer.FindStanding(newPole) != null;
                    if (tick.State == BuildState.Done && hut.Level == 2) break;
                    // Because waited grows in steps of 0.5, this is true at 0, 120, 240 and so on,
                    // so progress is logged about every two minutes.
                    if (waited % 120f < 0.25f)
                        Log.Event("vc_ownpiecetest: after " + waited.ToString("0") + " s: order " + tick.State + ", "
                            + tick.Done.Count + " done, builder " + builder?.CitizenName + " '" + builder?.Status + "' at "
                            + (builder != null ? builder.transform.position.ToString() : "-"));
                    yield return new WaitForSeconds(0.5f);
                    waited += 0.5f;
                }
                var order = site.Order;
                Check("The builder takes the torch and the item stand down before the porch pole they hang on "
                    + "(their states when it went: " + (sawTakingDown ?? "it never went") + ")",
                    sawTakingDown == "Down/Down");
                // Passes only at level 2 with a finished order, both put-backs Back and the new
                // pole seen standing for each of them.
                Check("The builder puts them back once the new pole stands (level " + hut.Level + ", order " + order?.State
                    + ", after " + waited.ToString("0") + " s; put-backs " + (order != null
                    ? string.Join("/", order.PutBacks.Select(p => p.State.ToString())) : "none")
                    + ", the new pole stood: " + string.Join("/", sawStanding.Values) + ")",
                    hut.Level == 2 && order != null && order.State == BuildState.Done
                    && order.PutBacks.Count == 2 && order.PutBacks.All(p => p.State == PutBackState.Back)
                    && sawStanding.Count == 2 && sawStanding.Values.All(b => b));

                yield return new WaitForSeconds(3f);

                var back = new List<Piece>();
                if (order != null)
                    foreach (var putBack in order.PutBacks)
                    {
                        // Put-backs that can't be found are skipped, so back.Count shows how many
                        // actually returned. The ones found go into made so the finally block
                        // removes them too.
                        var piece = PiecePlacer.FindPutBack(putBack);
                        if (piece == null) continue;
                        back.Add(piece);
                        made.Add(piece.gameObject);
                    }
                int stone = CountIn(chestItems, "Stone");
                var backTorch = back.FirstOrDefault(p => Utils.GetPrefabName(p.gameObject) == "piece_walltorch");
                var backView = backTorch != null ? backTorch.GetComponent<ZNetView>() : null;
                // Reads -1 when the torch or its network view is missing, which fails the fuel
                // range below.
                float fuel = backView != null && backView.IsValid() ? backView.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) : -1f;
                // The prefab's starting fuel is only reported, to tell a fresh torch apart from
                // the old one.
                var fireplace = ZNetScene.instance.GetPrefab("piece_walltorch")?.GetComponent<Fireplace>();
                // The bench must be within 0.01 of its spot on the ground plane, the chest must
                // hold its 10 stone, and both returned pieces must belong to the player and report
                // no site. The torch's fuel must be above 0.5 and at most 0.71 after being set to
                // 0.7.
                Check("The bench and the chest stay where they were and the chest keeps its things; the torch and the item stand are back "
                    + "as the player's, the torch with its fuel (bench " + (bench != null) + ", chest " + (chest != null) + ", stone " + stone
                    + " of 10; back: " + string.Join(", ", back.Select(p => Utils.GetPrefabName(p.gameObject) + " by " + p.GetCreator()))
                    + "; the torch's fuel " + fuel.ToString("0.00") + " of " + 0.7f.ToString("0.00") + ", a new one starts with "
                    + (fireplace != null ? fireplace.m_startFuel : -1f).ToString("0.00") + ")",
                    bench != null && Utils.DistanceXZ(bench.transform.position, benchAt) < 0.01f && chest != null && stone == 10
                    && back.Count == 2 && back.All(p => p.GetCreator() == owner && PiecePlacer.SiteOf(p.gameObject).Length == 0)
                    && fuel > 0.5f && fuel <= 0.71f);

                // Expects exactly the torch and the item stand, with the first one reported named
                // as either of them.
                int wouldFall = site.OwnPiecesThatWouldFall(out string firstFalling);
                Check("The take-down's first click names the player's pieces that would fall (" + wouldFall + ", the first " + firstFalling + ")",
                    wouldFall == 2 && (firstFalling == torchName || firstFalling == standName));
            }
            finally
            {
                // Restores god mode, the walk-in setting and the time of day, removes every made object and
                // wipes colonies within 60 units. It then logs the totals and shows them on
                // screen, on every early stop as well as at the end.
                if (!godMode && player != null) player.SetGodMode(false);
                ColonyConfig.NewcomersWalkIn.Value = walkIn;
                EnvMan.instance.m_debugTimeOfDay = false;
                foreach (var go in made.Where(g => g != null)) Remove(go);
                Log.Event("vc_ownpiecetest: removed what it made: " + DevHelpers.WipeColonies(me, 60f));
                Log.Event("vc_ownpiecetest: done — " + s_pass + " passed, " + s_fail + " failed");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "vc_ownpiecetest: " + s_pass + " passed, " + s_fail + " failed");
            }
        }
    }
}
