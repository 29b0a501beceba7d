/*
 * Runs a scripted, in-world test of creative building as a coroutine. Run founds a colony just
 * ahead of the player and places huts, trees, rocks and items at fixed offsets along the player's
 * facing. It then asks the sites and the Town Hall for creative actions and waits on their state
 * before each verdict. Each verdict goes through Check, which adds to s_pass or s_fail and writes
 * one line to the log and the build console. Later sections reuse huts made earlier (the level-3
 * Lumberjack's Hut, the Forager's Hut, the Farm), so the sections must keep their order. The
 * settings the run changes are restored in a finally block, and the colonies it made are then
 * wiped near the start point.
 */
using System.Collections;
using System.Linq;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Gui;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Creative mode, tested in the world. With the world's 'No build cost' on, a colony
    /// is founded around the player. The test then checks that huts go up at once at the
    /// level picked, that trees and boulders on a site are cleared, that upgrades and repairs
    /// need no materials, that a red or busy site refuses them, that 'Finish all now' runs
    /// without a stall, and that the settler cap and Hugin's tips hold. Finally, with the
    /// setting off and no admin rights, it checks that every creative request is refused.
    /// </summary>
    internal static class CreativeTest
    {
        /// <summary>
        /// Tallies for one run. Run zeroes them at its start and prints them at its end.
        /// </summary>
        private static int s_pass, s_fail;

        /// <summary>
        /// Counts the verdict, then writes a PASS line as an event or a FAIL line as a warning, and
        /// echoes the same line to the build console.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            if (ok) s_pass++; else s_fail++;
            string line = "vc_creativetest: " + (ok ? "PASS" : "FAIL") + " " + what;
            if (ok) Log.Event(line); else Log.Warn(line);
            Construction.BuildCommand.Print(line);
        }

        /// <summary>Turn the world's No build cost on or off.</summary>
        private static void WorldFree(bool on)
        {
            // Adds or removes the No build cost global key. Run turns it on at the start and puts
            // back the saved state in its finally block.
            if (on) ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            else ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
        }

        private static int Settlers(string colony)
        {
            // Counts live citizens whose record names this colony. Null entries are skipped.
            return Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
        }

        /// <summary>
        /// True only when StandReport counts at least one piece and every counted piece is present.
        /// A site that reports zero pieces fails, so an empty plan never passes.
        /// </summary>
        private static bool AllStand(ConstructionModule site)
        {
            if (site == null || !site.IsValid) return false;
            site.StandReport(out var total, out var present);
            return total > 0 && present == total;
        }

        /// <summary>
        /// The text form of AllStand. On a failure it shows present of total and up to four report
        /// lines that start with "missing", for example "False (5 of 7; missing …)".
        /// </summary>
        private static string StandNote(ConstructionModule site)
        {
            if (site == null || !site.IsValid) return "False (no site)";
            var missing = site.StandReport(out var total, out var present);
            return present == total && total > 0 ? "True"
                : $"False ({present} of {total}; {string.Join(", ", missing.Where(l => l.StartsWith("missing")).Take(4))})";
        }

        /// <summary>
        /// Counts the pieces within 30 m of the building that PiecePlacer ties to this building's
        /// Id. Pieces of the site farther out than 30 m are not counted.
        /// </summary>
        private static int Pieces(ColonyBuilding building)
        {
            var found = new System.Collections.Generic.List<Piece>();
            Piece.GetAllPiecesInRadius(building.transform.position, 30f, found);
            return found.Count(p => p != null && PiecePlacer.SiteOf(p.gameObject) == building.Id);
        }

        /// <summary>The boulder's collider parts still standing near a point.</summary>
        private static int RockPartsNear(GameObject rock, Vector3 at, float r)
        {
            // A rock that is gone, or compares equal to null in Unity, counts as having no parts.
            if (rock == null) return 0;
            int n = 0;
            // Only enabled colliders count, and only those whose bounds centre lies within r on
            // the ground plane; height is ignored.
            foreach (var c in rock.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && Utils.DistanceXZ(c.bounds.center, at) < r) n++;
            return n;
        }

        /// <summary>Every item of a kind: loose drops nearby plus the colony's stores and
        /// what its settlers carry.</summary>
        private static int Anywhere(string item, Vector3 at, string colony)
        {
            // Loose drops are matched by their drop prefab's name and must lie within 25 m on the
            // ground plane. Stack sizes are summed, so one drop of 20 Iron counts as 20.
            int n = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.m_itemData != null && d.m_itemData.m_dropPrefab != null
                    && d.m_itemData.m_dropPrefab.name == item
                    && Utils.DistanceXZ(d.transform.position, at) < 25f)
                .Sum(d => d.m_itemData.m_stack);
            // Adds what is held in the stores of every valid building of this colony that has
            // storage.
            n += ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony && b.Storage != null)
                .Sum(b => b.Storage.Contents().TryGetValue(item, out var c) ? c : 0);
            // Adds what the colony's settlers are carrying. The total thus stays the same when an
            // item only moves between the ground, a store and a settler's hands.
            n += Citizen.All.Where(c => c != null && c.Record.ColonyId == colony).Sum(c => c.Carry.Count(item));
            return n;
        }

        /// <summary>A point over a site's footprint.</summary>
        private static Vector3 Centre(ConstructionModule site, ColonyBuilding building)
        {
            // Unity's bool test on the site treats a destroyed module as missing. Without a
            // footprint the building's own position is used, and the height is always the
            // building's.
            var f = site ? site.SiteFootprint : null;
            return f != null ? new Vector3(f.Centre.X, building.transform.position.y, f.Centre.Z) : building.transform.position;
        }

        /// <summary>
        /// Polls every half second until done() holds or about `seconds` have passed; 20 seconds
        /// means at most 40 waits. It does not report a timeout, so each caller tests the condition
        /// again afterwards.
        /// </summary>
        private static IEnumerator WaitFor(System.Func<bool> done, float seconds)
        {
            for (float waited = 0f; !done() && waited < seconds; waited += 0.5f)
                yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// The whole test as one coroutine, for the caller to run over many frames.
        /// </summary>
        public static IEnumerator Run(Player player)
        {
            s_pass = 0; s_fail = 0;
            Log.Event("vc_creativetest: starting");
            if (!player.InGodMode()) player.SetGodMode(true);
            // Fixes the time of day at 0.4 for the run. The finally block clears only the flag and
            // leaves the time value as set here.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;

            Vector3 origin = player.transform.position;
            // Forward and right are flattened and normalised, so the offsets At gives stay level
            // even if the player's transform is tilted.
            Vector3 forward = player.transform.forward; forward.y = 0; forward.Normalize();
            Vector3 right = player.transform.right; right.y = 0; right.Normalize();
            Quaternion rot = Quaternion.LookRotation(forward);
            long owner = player.GetPlayerID();
            // These three settings are saved so the finally block can put them back.
            bool wasFree = Creative.WorldNoBuildCost();
            int wasMaxSettlers = ColonyConfig.MaxSettlers.Value;
            bool wasWalkIn = ColonyConfig.NewcomersWalkIn.Value;
            // At(ahead, side) walks along the flattened axes from the start point. For example,
            // At(32, -36) lies 32 m ahead and 36 m to the left, since a negative side goes against
            // right.
            Vector3 At(float ahead, float side) { return origin + forward * ahead + right * side; }

            try
            {
                // Turned off for the run and restored in finally.
                ColonyConfig.NewcomersWalkIn.Value = false;
                DevHelpers.ClearMonsters(origin, 70f, true);
                WorldFree(true);

                // The Town Hall goes 6 m ahead. Every later site belongs to its colony.
                var hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 6f, rot, owner, 0f);
                var townHall = hall ? hall.GetComponent<TownHallModule>() : null;
                // If the hall is not founded within 20 s, one failure is recorded and the
                // coroutine ends. The finally block still restores the settings, but the wipe
                // after it is skipped.
                yield return WaitFor(() => townHall != null && townHall.Founded, 20f);
                if (townHall == null || !townHall.Founded)
                {
                    Check("A Town Hall is placed and founded", false);
                    yield break;
                }
                DevHelpers.KeepNothing(hall);
                string colony = hall.ColonyId;
                // Level 5, set again before the red-site check, lets the later huts and their
                // upgrades go ahead.
                townHall.SetLevelForTest(5);

                // --- The Town Hall's window shows the creative buttons ---
                Gui.Windows.TownHall.Open(hall);
                yield return new WaitForSeconds(1f);
                string townHallText = Gui.Windows.TownHall.TextForTest();
                Gui.Windows.TownHall.Close();
                Check("In a No build cost world the Town Hall's window shows the creative buttons "
                      + $"(creative: {Creative.LocalIsCreative()}; "
                      + $"'Finish all now' shown: {townHallText.Contains(Localization.instance.Localize("$vc_creative_finish_all"))})",
                    Creative.LocalIsCreative() && townHallText.Contains(Localization.instance.Localize("$vc_creative_finish_all")));

                // --- A hut placed with a level picked goes up at that level ---
                var placedAt = At(32f, -36f);
                // Level 3 is noted for this hut type and spot just before the Place call that
                // follows.
                CreativePlacing.NoteForTest(BuildingTypes.LumberjackHut, 3, placedAt);
                var placed = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, placedAt, rot, owner, 0f);
                var placedSite = placed ? placed.GetComponent<ConstructionModule>() : null;
                // The Level and IsBuilt wait is capped at 60 s. The extra 3 s lets pieces settle
                // before StandNote and AllStand inspect them.
                yield return WaitFor(() => placed != null && placed.Level >= 3 && placedSite.IsBuilt, 60f);
                yield return new WaitForSeconds(3f);
                Check($"A Lumberjack's Hut placed with level 3 picked goes up at once at level 3, every piece standing (level {(placed ? placed.Level : 0)}, "
                      + "stands: " + StandNote(placedSite) + ")",
                    placed != null && placed.Level == 3 && AllStand(placedSite));

                // --- A hut placed over a tree clears it ---
                var treeAt = At(32f, -12f);
                var treePrefab = ZNetScene.instance.GetPrefab("Beech1");
                // The tree goes 1.5 m to the side of the hut's point and 0.1 m up. If the prefab
                // is missing, tree stays null and the check fails on treePrefab instead of passing
                // on a tree that never existed.
                var tree = treePrefab ? Object.Instantiate(treePrefab, treeAt + right * 1.5f + Vector3.up * 0.1f, Quaternion.identity) : null;
                yield return new WaitForSeconds(1f);
                CreativePlacing.NoteForTest(BuildingTypes.ForagerHut, 2, treeAt);
                var forager = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, treeAt, rot, owner, 0f);
                var foragerSite = forager ? forager.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => forager != null && forager.Level >= 2 && foragerSite.IsBuilt, 60f);
                yield return new WaitForSeconds(3f);
                Check($"A Forager's Hut placed at level 2 over a tree: the tree cleared, every piece standing (tree there: {tree != null}, "
                      + $"level {(forager ? forager.Level : 0)}, stands: {StandNote(foragerSite)})",
                    treePrefab != null && tree == null && forager != null && forager.Level == 2 && AllStand(foragerSite));

                // --- Upgrade now, twice at once, and on a hut being taken down ---
                var farmAt = At(32f, 12f);
                CreativePlacing.NoteForTest(BuildingTypes.Farm, 1, farmAt);
                var farm = DevHelpers.Place(BuildingTypes.Farm.PrefabName, farmAt, rot, owner, 0f);
                var farmSite = farm ? farm.GetComponent<ConstructionModule>() : null;
                // Waits for the Farm's first order to finish before any upgrade is asked for.
                yield return WaitFor(() => farmSite != null && farmSite.Order != null && farmSite.Order.State == BuildState.Done, 60f);
                // Two Upgrade requests back to back. A pass needs level 3 from level 1, so both
                // requests must count.
                farmSite?.RequestCreative(CreativeAction.Upgrade);
                farmSite?.RequestCreative(CreativeAction.Upgrade);
                yield return WaitFor(() => farm != null && farm.Level >= 3 && farmSite.IsBuilt, 90f);
                yield return new WaitForSeconds(2f);
                Check($"Upgrade now pressed twice at once takes a level-1 Farm up two levels (level {(farm ? farm.Level : 0)})",
                    farm != null && farm.Level == 3);

                // Starts a take-down, then checks that Upgrade and Repair requests change nothing
                // while it runs.
                farmSite?.RequestTakeDown();
                yield return WaitFor(() => farmSite != null && farmSite.IsTakingDown, 10f);
                farmSite?.RequestCreative(CreativeAction.Upgrade);
                yield return new WaitForSeconds(3f);
                Check($"Upgrade now on a hut being taken down changes nothing (level {(farm ? farm.Level : 0)}, taking down: {farmSite != null && farmSite.IsTakingDown})",
                    farm != null && farm.Level == 3 && farmSite.IsTakingDown);

                // Destroys up to three of the Farm's own pieces within 30 m, so a Repair would
                // have something to put back. The count after the 1 s wait is the baseline.
                var farmFound = new System.Collections.Generic.List<Piece>();
                Piece.GetAllPiecesInRadius(farm.transform.position, 30f, farmFound);
                foreach (var knocked in farmFound.Where(p => p != null && PiecePlacer.SiteOf(p.gameObject) == farm.Id).Take(3).ToList())
                    ZNetScene.instance.Destroy(knocked.gameObject);
                yield return new WaitForSeconds(1f);
                int farmPieces = Pieces(farm);
                farmSite?.RequestCreative(CreativeAction.Repair);
                yield return new WaitForSeconds(3f);
                Check($"Repair now on a hut being taken down puts nothing back ({farmPieces} pieces, then {Pieces(farm)})",
                    Pieces(farm) == farmPieces);
                // Cancels the take-down so the Farm is left standing for the later sections.
                farmSite?.RequestCancelTakeDown();
                yield return WaitFor(() => farmSite == null || !farmSite.IsTakingDown, 10f);

                // --- Build now while an upgrade is going up is refused as busy ---
                int busyBefore = ConstructionModule.BusyRefusalsForTest;
                // Upgrade, then at once Build, on the level-3 hut. A pass needs the Build refused
                // as busy and the hut at level 4 with every piece standing.
                placedSite?.RequestCreative(CreativeAction.Upgrade);
                placedSite?.RequestCreative(CreativeAction.Build);
                yield return WaitFor(() => placed != null && placed.Level >= 4 && placedSite.Order != null
                                           && placedSite.Order.State == BuildState.Done, 60f);
                yield return new WaitForSeconds(2f);
                Check($"Build now while an upgrade is going up is refused as busy, and the upgrade stands whole (busy answers {ConstructionModule.BusyRefusalsForTest - busyBefore}, "
                      + $"level {(placed ? placed.Level : 0)}, stands: {StandNote(placedSite)})",
                    ConstructionModule.BusyRefusalsForTest > busyBefore && placed != null && placed.Level == 4 && AllStand(placedSite));

                // --- A boulder on a site breaks its parts there ---
                var rockAt = At(10f, -36f);
                // Picks a rock prefab with a MineRock5 and without "frac" in its name. Names are
                // ranked rock4_forest 0, rock4_coast 1, any other rock4 name 2, everything else 3,
                // with ties sorted by name; the first is used. For example, without rock4_forest,
                // rock4_coast is taken.
                var rockPrefab = ZNetScene.instance.m_prefabs
                    .Where(g => g != null && g.GetComponent<MineRock5>() != null && !g.name.Contains("frac"))
                    .OrderBy(g => g.name == "rock4_forest" ? 0 : g.name == "rock4_coast" ? 1 : g.name.StartsWith("rock4") ? 2 : 3)
                    .ThenBy(g => g.name)
                    .FirstOrDefault();
                var rock = rockPrefab ? Object.Instantiate(rockPrefab, rockAt + right * 1.5f, Quaternion.identity) : null;
                yield return new WaitForSeconds(1f);
                var rocky = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, rockAt, rot, owner, 0f);
                var rockySite = rocky ? rocky.GetComponent<ConstructionModule>() : null;
                // Waits until the site has an order and a colony, so that Build now can act on it.
                yield return WaitFor(() => rockySite != null && rockySite.Order != null && !string.IsNullOrEmpty(rocky.ColonyId), 20f);
                // Parts within 7 m of the hut's point are counted before and after Build now. A
                // pass needs at least one part before and fewer after.
                int rockBefore = RockPartsNear(rock, rockAt, 7f);
                rockySite?.RequestCreative(CreativeAction.Build);
                yield return WaitFor(() => rockySite != null && rockySite.Order != null && rockySite.Order.State == BuildState.Done, 60f);
                yield return new WaitForSeconds(3f);
                int rockAfter = RockPartsNear(rock, rockAt, 7f);
                Check($"Build now on a site with a boulder breaks its parts on the site ({(rockPrefab ? rockPrefab.name : "no rock of parts")}: {rockBefore} parts "
                      + $"by the hut before, {rockAfter} after), every piece standing: {AllStand(rockySite)}",
                    rockPrefab != null && rockBefore > 0 && rockAfter < rockBefore && AllStand(rockySite));
                if (rock != null)
                {
                    // The rock's network view is claimed first when it is valid, and the rock is
                    // then destroyed.
                    var rockView = rock.GetComponent<ZNetView>();
                    if (rockView != null && rockView.IsValid()) rockView.ClaimOwnership();
                    ZNetScene.instance.Destroy(rock);
                }

                // --- One stall finishes every open order ---
                var opened = new System.Collections.Generic.List<ConstructionModule>();
                // Seven orders: the three hut types in turn, twice over, plus one more
                // Lumberjack's Hut.
                var types = new[] { BuildingTypes.LumberjackHut, BuildingTypes.ForagerHut, BuildingTypes.Longhouse,
                                    BuildingTypes.LumberjackHut, BuildingTypes.ForagerHut, BuildingTypes.Longhouse,
                                    BuildingTypes.LumberjackHut };
                for (int i = 0; i < types.Length; i++)
                {
                    // i / 4 picks the row and i % 4 the column on a 24 m grid. For example, i = 5
                    // gives At(82, -12), and i = 4 gives At(82, -36), about 90 m from the start.
                    var built = DevHelpers.Place(types[i].PrefabName, At(58f + i / 4 * 24f, -36f + i % 4 * 24f), rot, owner, 0f);
                    // A failed placement is left out, so opened.Count can drop below 7 and the
                    // verdict then fails.
                    if (built) opened.Add(built.GetComponent<ConstructionModule>());
                }
                yield return WaitFor(() => opened.All(s => s != null && s.Order != null), 15f);
                // The worst unscaled frame time over 2 s before the press is kept as a baseline,
                // which is only printed.
                float before = 0f, elapsed = 0f;
                while (elapsed < 2f)
                {
                    yield return null;
                    before = Mathf.Max(before, Time.unscaledDeltaTime);
                    elapsed += Time.unscaledDeltaTime;
                }
                townHall.FinishAllNow();
                float worst = 0f; elapsed = 0f;
                // Tracks the worst frame while waiting up to 45 s for all seven to be built. The
                // verdict needs every frame under 1.5 s.
                while (elapsed < 45f && !opened.All(s => s != null && s.IsBuilt))
                {
                    yield return null;
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    elapsed += Time.unscaledDeltaTime;
                }
                int finishedOff = opened.Count(s => s != null && s.IsBuilt);
                Check($"Finish all now finishes 7 open orders without a stall ({finishedOff} of {opened.Count} done; the worst frame {worst * 1000f:0} ms, {before * 1000f:0} ms before)",
                    opened.Count == 7 && finishedOff == 7 && worst < 1.5f);

                // --- Set level up and back down, nothing built goes ---
                int hallPieces = Pieces(hall);
                townHall.RequestCreative(HallCreativeAction.SetLevel, 3);
                yield return WaitFor(() => hall.Level == 3, 5f);
                int levelThen = hall.Level;
                townHall.RequestCreative(HallCreativeAction.SetLevel, 1);
                yield return WaitFor(() => hall.Level == 1, 5f);
                yield return new WaitForSeconds(2f);
                Check($"Set level takes the Town Hall to 3 and back to 1, and nothing built goes (levels {levelThen} then {hall.Level}; the camp's pieces "
                      + $"{hallPieces} then {Pieces(hall)})",
                    levelThen == 3 && hall.Level == 1 && Pieces(hall) >= hallPieces);

                // --- Add settlers respects the cap ---
                int settlersBefore = Settlers(colony);
                // The cap is set to the current count plus 2, so asking for 5 settlers must bring
                // exactly 2.
                ColonyConfig.MaxSettlers.Value = settlersBefore + 2;
                townHall.RequestCreative(HallCreativeAction.AddSettlers, 5);
                yield return new WaitForSeconds(3f);
                Check($"Add 5 settlers with room for 2 brings 2 ({settlersBefore} then {Settlers(colony)})",
                    Settlers(colony) == settlersBefore + 2);
                // The cap goes back to its saved value and a further 5 are requested; no verdict
                // follows.
                ColonyConfig.MaxSettlers.Value = wasMaxSettlers;
                townHall.RequestCreative(HallCreativeAction.AddSettlers, 5);
                yield return new WaitForSeconds(2f);

                // --- Free building: no materials anywhere ---
                CreativePlacing.NoteForTest(BuildingTypes.BuilderHut, 1, At(-26f, -20f));
                var builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, At(-26f, -20f), rot, owner, 0f);
                var builderSite = builderHut ? builderHut.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => builderSite != null && builderSite.Order != null
                                           && builderSite.Order.State == BuildState.Done, 60f);
                // The Builder's Hut's container and the hall's container are emptied, so no
                // materials lie in either while the next hut is built.
                DevHelpers.KeepNothing(builderHut);
                builderHut?.GetComponent<Container>()?.GetInventory()?.RemoveAll();
                hall.GetComponent<Container>()?.GetInventory()?.RemoveAll();

                var slip = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, At(-26f, 12f), rot, owner, 0f);
                var freeSite = slip ? slip.GetComponent<ConstructionModule>() : null;
                // Waits up to 150 s for a builder to put up three pieces of the new Lumberjack's
                // Hut.
                yield return WaitFor(() => freeSite != null && freeSite.Order != null
                                           && freeSite.Order.DoneCount >= 3, 150f);
                Check($"In a No build cost world a builder puts pieces up with no materials anywhere "
                      + $"({(freeSite?.Order != null ? freeSite.Order.DoneCount : 0)} up, state {freeSite?.Order?.State})",
                    freeSite != null && freeSite.Order != null && freeSite.Order.DoneCount >= 3);

                // With no order, or with the order already done, this is -1, and the check fails;
                // otherwise it is the number of kinds still listed.
                int remaining = (freeSite != null && freeSite.Order != null
                    && freeSite.Order.State != BuildState.Done)
                    ? freeSite.RemainingNeeds().Count : -1;
                // Previews the next level of the level-4 hut. In this world the preview must list
                // no needs.
                UpgradePreview slipPreview = placedSite != null ? placedSite.PreviewUpgrade() : null;
                Check($"In a No build cost world an open order and an upgrade need no materials "
                      + $"(the open order lists {remaining} kinds; the upgrade to level {slipPreview?.Level} lists {slipPreview?.Needs.Count})",
                    remaining == 0 && slipPreview != null && slipPreview.Needs.Count == 0);

                // --- Build now keeps what lies on the site ---
                var itemsAt = At(-8f, 30f);
                var itemsHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, itemsAt, rot, owner, 0f);
                var itemsSite = itemsHut ? itemsHut.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => itemsSite != null && itemsSite.Order != null && !string.IsNullOrEmpty(itemsHut.ColonyId), 20f);
                // The totals are taken before the Iron and Bronze are put down, so each must later
                // rise by exactly 20 and 10.
                int ironBefore = Anywhere("Iron", itemsAt, colony);
                int bronzeBefore = Anywhere("Bronze", itemsAt, colony);
                if (itemsSite != null && itemsSite.Order != null)
                {
                    var spot = Centre(itemsSite, itemsHut);
                    var ironPrefab = ObjectDB.instance.GetItemPrefab("Iron");
                    // A clone of the Iron item data, with its drop prefab set, is dropped as one
                    // stack of 20, 1.5 m to the right of the footprint's centre and 0.3 m up.
                    var ironData = ironPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    ironData.m_dropPrefab = ironPrefab;
                    ItemDrop.DropItem(ironData, 20, spot + right * 1.5f + Vector3.up * 0.3f, Quaternion.identity);
                    var chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                    // A wooden chest holding 10 Bronze goes 1.5 m to the left, under its own site
                    // tag and the player as owner.
                    var chest = chestPrefab ? PiecePlacer.Place(chestPrefab, spot - right * 1.5f, rot, "vc_creativetest_gone", owner) : null;
                    chest?.GetComponent<Container>()?.GetInventory()?.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 10);
                    yield return new WaitForSeconds(1f);
                    itemsSite.RequestCreative(CreativeAction.Build);
                    yield return WaitFor(() => itemsSite.Order != null && itemsSite.Order.State == BuildState.Done, 60f);
                    yield return new WaitForSeconds(3f);
                }
                int ironAfter = Anywhere("Iron", itemsAt, colony);
                int bronzeAfter = Anywhere("Bronze", itemsAt, colony);
                Check($"Build now keeps what lies on the site: 20 Iron lying there and a leftover chest's 10 Bronze "
                      + $"(Iron {ironBefore} then {ironAfter}, Bronze {bronzeBefore} then {bronzeAfter}; "
                      + $"built: {itemsSite != null && itemsSite.IsBuilt})",
                    itemsSite != null && itemsSite.IsBuilt && ironAfter == ironBefore + 20 && bronzeAfter == bronzeBefore + 10);

                // --- Upgrade now is refused while the next level's site is red ---
                townHall.SetLevelForTest(5);
                yield return new WaitForSeconds(1f);
                int foragerLevel = forager ? forager.Level : 0;
                var wallPrefab = ZNetScene.instance.GetPrefab("woodwall");
                // A wall with an empty site tag goes at the centre of the Forager's Hut's
                // footprint, and the upgrade preview must then show red.
                var wall = forager != null && wallPrefab != null
                    ? PiecePlacer.Place(wallPrefab, Centre(foragerSite, forager), rot, "", owner) : null;
                yield return new WaitForSeconds(1f);
                UpgradePreview redPreview = foragerSite != null ? foragerSite.PreviewUpgrade() : null;
                foragerSite?.RequestCreative(CreativeAction.Upgrade);
                bool upgradeStarted = false;
                elapsed = 0f;
                // Polls every 0.25 s for 5 s and ORs in IsUpgrading, so even a brief start is
                // caught.
                while (elapsed < 5f)
                {
                    yield return new WaitForSeconds(0.25f);
                    upgradeStarted |= foragerSite != null && foragerSite.IsUpgrading;
                    elapsed += 0.25f;
                }
                Check("Upgrade now is refused while the next level's site is red (a player's wall inside: "
                      + (redPreview == null ? "no preview" : redPreview.Site.Colour.ToString()) + "; "
                      + $"an upgrade started: {upgradeStarted}; level {foragerLevel} then {(forager ? forager.Level : 0)})",
                    wall != null && redPreview != null && redPreview.Site.Colour == SiteColour.Red && !upgradeStarted
                    && forager != null && forager.Level == foragerLevel);
                if (wall != null) ZNetScene.instance.Destroy(wall);

                // --- Repair now puts a fallen piece back and leaves a plant be ---
                if (placed != null) DevHelpers.ClearMonsters(placed.transform.position, 40f, false);
                var near = new System.Collections.Generic.List<Piece>();
                if (placed != null) Piece.GetAllPiecesInRadius(placed.transform.position, 30f, near);
                // The hut's highest piece that has WearNTear is the one knocked off.
                var top = placed != null
                    ? near.Where(p => p != null && PiecePlacer.SiteOf(p.gameObject) == placed.Id && p.GetComponent<WearNTear>() != null)
                        .OrderByDescending(p => p.transform.position.y).FirstOrDefault()
                    : null;
                string knockedName = top != null ? Utils.GetPrefabName(top.gameObject) : "";
                var plantPrefab = ZNetScene.instance.GetPrefab("Pickable_Dandelion");
                // A dandelion goes 1.5 m from the centre of the site. The verdict needs it still
                // present after the repair.
                var plant = plantPrefab != null && placed != null
                    ? Object.Instantiate(plantPrefab, Centre(placedSite, placed) + right * 1.5f, Quaternion.identity) : null;
                if (top != null)
                {
                    var topView = top.GetComponent<ZNetView>();
                    // The view is claimed only when it is valid and not already owned, and the
                    // piece is then destroyed.
                    if (topView != null && topView.IsValid() && !topView.IsOwner()) topView.ClaimOwnership();
                    ZNetScene.instance.Destroy(top.gameObject);
                }
                yield return new WaitForSeconds(1f);
                // CheckForRepair must open a Repair order that is not yet done; that is recorded
                // before Repair now is asked for.
                placedSite?.CheckForRepair();
                bool repairOpened = placedSite != null && placedSite.Order != null
                    && placedSite.Order.Kind == OrderKind.Repair && placedSite.Order.State != BuildState.Done;
                placedSite?.RequestCreative(CreativeAction.Repair);
                yield return WaitFor(() => placedSite != null && placedSite.Order != null
                                           && placedSite.Order.Kind == OrderKind.Repair
                                           && placedSite.Order.State == BuildState.Done, 30f);
                yield return new WaitForSeconds(2f);
                Check($"Repair now puts a fallen piece back and leaves a plant on the site (knocked off: '{knockedName}'; a repair opened: {repairOpened}; "
                      + $"then {placedSite?.Order?.Kind} {placedSite?.Order?.State}; the plant still there: {plant != null})",
                    knockedName.Length > 0 && repairOpened && placedSite.Order != null
                    && placedSite.Order.Kind == OrderKind.Repair && placedSite.Order.State == BuildState.Done && plant != null);

                // --- A settler standing where a building goes up at once is moved out first ---
                var wedgeAt = At(-52f, -4f);
                var wedgeHut = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName, wedgeAt, rot, owner, 0f);
                var wedgeSite = wedgeHut ? wedgeHut.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => wedgeSite != null && wedgeSite.Order != null && !string.IsNullOrEmpty(wedgeHut.ColonyId), 20f);
                // The first settler of this colony owned here whose job is not "builder".
                var standing = Citizen.All.FirstOrDefault(c => c != null && c.IsOwner && c.Record.ColonyId == colony
                    && c.Record.Job != "builder");
                var raiserM = standing ? standing.GetComponent<CitizenAI>() : null;
                // True when any valid plan piece, set at its plan position and rotation, covers
                // the settler's body according to PiecePlacer.Covers. It is false without a
                // settler or a site.
                bool Covered()
                {
                    return standing != null && wedgeSite != null && wedgeSite.Plan.Any(p =>
                    {
                        var prefab = p.IsValid ? PiecePlacer.Prefab(p.Prefab) : null;
                        return prefab != null && PiecePlacer.Covers(prefab,
                            new Vector3(p.Position.X, p.Position.Y, p.Position.Z),
                            new Quaternion(p.Rotation.X, p.Rotation.Y, p.Rotation.Z, p.Rotation.W), standing.Body);
                    });
                }
                bool standingCleared = false;
                if (wedgeSite != null && wedgeSite.Order != null && raiserM != null)
                {
                    // The settler is paused for up to 150 s so it stays where it is put, and the
                    // pause is lifted again after the build.
                    raiserM.PauseForTest(150f);
                    // Prefers a plan piece whose prefab name contains "floor", otherwise the first
                    // valid piece, otherwise the footprint's centre. The height comes from the
                    // ground there.
                    var beneath = wedgeSite.Plan.FirstOrDefault(p => p.IsValid && p.Prefab.Contains("floor"))
                                  ?? wedgeSite.Plan.FirstOrDefault(p => p.IsValid);
                    var there = beneath != null ? new Vector3(beneath.Position.X, 0f, beneath.Position.Z)
                        : Centre(wedgeSite, wedgeHut);
                    there.y = ZoneSystem.instance.GetGroundHeight(there);
                    raiserM.PlaceForTest(there);
                    yield return new WaitForSeconds(1f);
                    // standingCleared holds Covered() before the build, showing that the settler
                    // really stands under a planned piece. The verdict needs it true before the
                    // build and coveredAfter false after.
                    standingCleared = Covered();
                    wedgeSite.RequestCreative(CreativeAction.Build);
                    yield return WaitFor(() => wedgeSite.Order != null && wedgeSite.Order.State == BuildState.Done, 90f);
                    yield return new WaitForSeconds(2f);
                }
                bool coveredAfter = Covered();
                raiserM?.PauseForTest(0f);
                Check("A settler standing where a building goes up at once is moved out first (" + standing?.CitizenName
                      + ": where a piece goes first "
                      + $"{standingCleared}; built {wedgeSite?.Order?.State}; a piece over them after {coveredAfter})",
                    standingCleared && wedgeSite.Order != null && wedgeSite.Order.State == BuildState.Done && !coveredAfter);

                // --- A Storehouse placed already built gets the storehouse tip, never the builder's ---
                var storeAt = At(-52f, 26f);
                // Walks the player to a spot 12 m short of the Storehouse site and waits up to 15
                // s for them to get within 4 m.
                GotoCommand.Go(player, At(-40f, 26f), storeAt);
                yield return WaitFor(() => Utils.DistanceXZ(player.transform.position, At(-40f, 26f)) < 4f, 15f);
                // The storehouse tip is forgotten, and both tips are taken off the queue, so only
                // a tip queued fresh by this placement counts.
                SelfTest.ForgetTipForTest(player, "vc_tip_storehouse");
                HuginTips.Unqueue("vc_tip_storehouse");
                HuginTips.Unqueue("vc_tip_builder");
                CreativePlacing.NoteForTest(BuildingTypes.Storehouse, 1, storeAt);
                // Here the placement's last argument comes from PlacementOffset.StartFor, where
                // the other placements pass 0.
                var builtStore = DevHelpers.Place(BuildingTypes.Storehouse.PrefabName, storeAt, rot, owner,
                    PlacementOffset.StartFor(BuildingTypes.Storehouse.PrefabName));
                var builtStoreSite = builtStore ? builtStore.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => builtStoreSite != null && builtStoreSite.IsBuilt && builtStore.Level >= 1
                                           && HuginTips.Queued("vc_tip_storehouse"), 60f);
                bool storeTip = HuginTips.Queued("vc_tip_storehouse");
                bool builderTip = HuginTips.Queued("vc_tip_builder");
                HuginTips.Unqueue("vc_tip_storehouse");
                // Walks the player back within 4 m of the start point before the next section.
                GotoCommand.Go(player, origin, origin + forward * 5f);
                yield return WaitFor(() => Utils.DistanceXZ(player.transform.position, origin) < 4f, 15f);
                Check("A Storehouse placed already built still gets Hugin's storehouse tip, never the builder's "
                      + $"(built {builtStoreSite != null && builtStoreSite.IsBuilt}, "
                      + $"storehouse tip {storeTip}, builder tip {builderTip})",
                    builtStoreSite != null && builtStoreSite.IsBuilt && storeTip && !builderTip);

                // --- Meals off spares the colony only while No build cost is on ---
                townHall.RequestCreative(HallCreativeAction.EatOff, 1);
                yield return new WaitForSeconds(1f);
                bool wasEating = Creative.SettlersEat(colony);
                WorldFree(false);
                yield return new WaitForSeconds(0.5f);
                bool eatingNow = Creative.SettlersEat(colony);
                bool freeNow = Creative.BuildersFree();
                Check($"Meals off spare the colony only while the world has No build cost (eat then: {wasEating}; with the setting gone: {eatingNow}, builders free: {freeNow})",
                    !wasEating && eatingNow == ColonyConfig.SettlersEat.Value && !freeNow);

                // --- Without the setting, every creative request is refused ---
                Creative.TestNonAdmin = true;
                var openTest = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, At(10f, 36f), rot, owner, 0f);
                var refusedSite = openTest ? openTest.GetComponent<ConstructionModule>() : null;
                yield return WaitFor(() => refusedSite != null && refusedSite.Order != null, 10f);
                // -1 when the order never appeared, and refusedSite.Order is then null, so the
                // check fails.
                int refusedDone = refusedSite?.Order?.DoneCount ?? -1;
                int refusedLevel = placed ? placed.Level : 0;
                int refusedHallLevel = hall.Level;
                int settlersNow = Settlers(colony);
                refusedSite?.RequestCreative(CreativeAction.Build);
                placedSite?.RequestCreative(CreativeAction.Upgrade);
                townHall.RequestCreative(HallCreativeAction.SetLevel, 4);
                townHall.RequestCreative(HallCreativeAction.AddSettlers, 1);
                townHall.FinishAllNow();
                yield return new WaitForSeconds(5f);
                Check($"Without No build cost and not an admin, every creative request is refused (the open order {refusedDone} then "
                      + $"{refusedSite?.Order?.DoneCount} up; a hut level {refusedLevel} then {(placed ? placed.Level : 0)}; the Town Hall {refusedHallLevel} "
                      + $"then {hall.Level}; settlers {settlersNow} then {Settlers(colony)})",
                    refusedSite != null && refusedSite.Order != null && refusedSite.Order.State != BuildState.Done
                    && refusedSite.Order.DoneCount == refusedDone && placed != null && placed.Level == refusedLevel
                    && hall.Level == refusedHallLevel && Settlers(colony) == settlersNow);
                // Reset here and again in finally, so the override never outlives a failure
                // partway through.
                Creative.TestNonAdmin = false;

                // The hut window's text must not contain the localised creative Upgrade label.
                Gui.Windows.Hut.Open(placed);
                yield return new WaitForSeconds(1f);
                string hutText = Gui.Windows.Hut.TextForTest();
                Gui.Windows.Hut.Close();
                Check($"Without No build cost and free building, a hut's window shows no creative buttons (creative: {Creative.LocalIsCreative()})",
                    !Creative.LocalIsCreative() && !hutText.Contains(Localization.instance.Localize("$vc_creative_upgrade")));
            }
            finally
            {
                // Restores the key, the cap, walk-in and the time flag whether the run ended
                // normally, stopped early or threw.
                Creative.TestNonAdmin = false;
                WorldFree(wasFree);
                ColonyConfig.MaxSettlers.Value = wasMaxSettlers;
                ColonyConfig.NewcomersWalkIn.Value = wasWalkIn;
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            yield return new WaitForSeconds(1f);
            // After a second, removes the colonies within 110 m of the start point, wide enough
            // for the farthest site at about 90 m, and logs what the wipe returned.
            Log.Event("vc_creativetest: removed what it made: " + DevHelpers.WipeColonies(origin, 110f));
            Log.Event($"vc_creativetest: done — {s_pass} passed, {s_fail} failed");
        }
    }
}
