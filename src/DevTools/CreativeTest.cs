// File: DevTools/CreativeTest.cs
// Drives a real world by hand: places huts and a Town Hall, asks for build,
// upgrade, take-down and repair on them, changes the hall's level and its
// settlers, and checks what the creative requests do with and without No build
// cost, and that Hugin's tip follows what was built. It prints PASS or FAIL for
// each check and puts the world's settings back as they were.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingColonies.DevTools;

/// <summary>
/// Runs as a single Unity coroutine through Run. Each section leaves objects that later sections
/// reuse: the hall, the colony id, the level-3 Lumberjack's Hut in placed and placedSite, the farm
/// and the Forager's Hut. The sections therefore depend on their order, and moving one can change
/// what a later check sees.
/// </summary>
internal static class CreativeTest
{
    /// <summary>
    /// Running totals for the summary line at the end. They are static, so they carry over between
    /// runs until Run sets both back to zero.
    /// </summary>
    static int s_pass;
    static int s_fail;

    /// <summary>
    /// Each check adds one to the pass or fail total, then writes the same line to the log (as an
    /// event on pass, a warning on fail) and to the console through BuildCommand.Print. The
    /// description should carry the observed values so a FAIL line shows why it failed.
    /// </summary>
    static void Check(string what, bool ok)
    {
        if (ok) s_pass++; else s_fail++;
        var line = $"vc_creativetest: {(ok ? "PASS" : "FAIL")} {what}";
        if (ok) Log.Event(line); else Log.Warn(line);
        VikingColonies.Construction.BuildCommand.Print(line);
    }

    // The world's own 'No build cost' preset, read and set as vc_creativetest
    // does, so the finished state is what you started with.
    static void WorldFree(bool on)
    {
        // Adds or removes the NoBuildCost global key through ZoneSystem, which is the same
        // world-wide flag the Creative checks read back.
        if (on) ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
        else ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
    }

    /// <summary>
    /// Counts live citizens whose record names this colony id and skips null entries. The
    /// add-settlers and refused-request checks compare this count before and after a request.
    /// </summary>
    static int Settlers(string colony) =>
        Citizens.Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);

    /// <summary>
    /// A site counts as whole only if it plans at least one piece and every planned piece stands. A
    /// site with nothing planned (planned == 0) therefore returns false rather than passing
    /// vacuously.
    /// </summary>
    static bool AllStand(Construction.ConstructionModule site)
    {
        if (site == null || !site.IsValid) return false;
        site.StandReport(out int planned, out int standing);
        return planned > 0 && standing == planned;
    }

    /// <summary>
    /// Uses the same rule as AllStand but returns text for the check line. On failure it lists at
    /// most four report lines that start with "missing", e.g. "False (10 of 12; missing …, missing
    /// …)". An invalid or null site gives "False (no site)".
    /// </summary>
    static string StandNote(Construction.ConstructionModule site)
    {
        if (site == null || !site.IsValid) return "False (no site)";
        var lines = site.StandReport(out int planned, out int standing);
        return planned > 0 && standing == planned
            ? "True"
            : $"False ({standing} of {planned}; {string.Join(", ", lines.Where(l => l.StartsWith("missing")).Take(4))})";
    }

    /// <summary>
    /// Counts pieces within 30 m of the building whose site id, as read by PiecePlacer.SiteOf,
    /// equals the building's Id. Pieces of the same site lying farther than 30 m away are not
    /// counted.
    /// </summary>
    static int Pieces(Buildings.ColonyBuilding building)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(building.transform.position, 30f, pieces);
        return pieces.Count(p => p != null && Construction.PiecePlacer.SiteOf(p.gameObject) == building.Id);
    }

    /// <summary>
    /// A null rock yields 0, and the boulder check then fails because it needs more than zero parts
    /// before. Only enabled colliders on active children count (includeInactive is false). A part
    /// counts when the centre of its bounds lies within r of the spot on the ground plane, ignoring
    /// height.
    /// </summary>
    static int RockPartsNear(GameObject rock, Vector3 at, float r)
    {
        if (rock == null) return 0;
        return rock.GetComponentsInChildren<Collider>(false)
            .Count(c => c != null && c.enabled && Utils.DistanceXZ(c.bounds.center, at) < r);
    }

    // Anything an item sits in at the site: dropped on the ground, in the hut's
    // own chest, or taken by a settler to carry.
    static int Anywhere(string item, Vector3 at, string colony)
    {
        // Ground drops are matched by their drop prefab's name and counted only within 25 m on the
        // ground plane, summing whole stacks.
        int dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && d.m_itemData != null && d.m_itemData.m_dropPrefab != null &&
                        d.m_itemData.m_dropPrefab.name == item && Utils.DistanceXZ(d.transform.position, at) < 25f)
            .Sum(d => d.m_itemData.m_stack);
        // Colony storage is summed over every valid building of the colony that has Storage, with
        // no distance limit. A chest that is not such a building is not counted here, so items
        // still inside it are left out.
        int inStores = Buildings.ColonyBuilding.All
            .Where(b => b != null && b.IsValid && b.ColonyId == colony && b.Storage != null)
            .Sum(b => b.Storage.Contents().TryGetValue(item, out int n) ? n : 0);
        // Items settlers of the colony carry are counted wherever those settlers are.
        int carried = Citizens.Citizen.All
            .Where(c => c != null && c.Record.ColonyId == colony)
            .Sum(c => c.Carry.Count(item));
        // The three sources are added, so an item that moves from the ground into a store or a
        // settler's hands between two calls still counts once.
        return dropped + inStores + carried;
    }

    /// <summary>
    /// Uses the site footprint's X and Z centre at the building's own height, and falls back to the
    /// building's position when there is no site or no footprint.
    /// </summary>
    static Vector3 Centre(Construction.ConstructionModule site, Buildings.ColonyBuilding building)
    {
        var f = site != null ? site.SiteFootprint : null;
        return f != null ? new Vector3(f.Centre.X, building.transform.position.y, f.Centre.Z)
                         : building.transform.position;
    }

    // Polls until it comes true or the clock runs out, as the other dev tests do.
    static IEnumerator WaitFor(Func<bool> done, float seconds, string what) =>
        TestKit.WaitUntil(done, seconds, what, "vc_creativetest");

    /// <summary>
    /// Yields across frames, so every wait happens between checks. Later sections keep going even
    /// when an earlier check fails, as long as the objects they reuse exist.
    /// </summary>
    public static IEnumerator Run(Player player)
    {
        // Every spot in the run is an offset from where the player stood at the start, measured
        // along the player's facing.
        var origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        Vector3 right = player.transform.right;
        // Height is removed from both axes and they are renormalised. Positions such as origin +
        // forward * 32f then stay level even if the player was looking up or down, and flat faces
        // every placement the same way.
        forward.y = 0f; right.y = 0f;
        forward.Normalize(); right.Normalize();
        var flat = Quaternion.LookRotation(forward);
        long creator = player.GetPlayerID();

        // Resets the static totals so this run's summary counts only its own checks.
        s_pass = s_fail = 0;
        Log.Event("vc_creativetest: starting");

        // God mode is turned on, and the time of day is pinned at 0.40 of the day through the
        // debug time. The run then does not depend on the hour it was started.
        if (!player.InGodMode()) player.SetGodMode(true);
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.40f;

        // These three settings are read before the try block so the finally block can put back
        // exactly what was there.
        bool freeWasOn = Colony.Creative.WorldNoBuildCost();
        int maxSettlers = Config.ColonyConfig.MaxSettlers.Value;
        bool walkInWas = Config.ColonyConfig.NewcomersWalkIn.Value;

        // The try/finally also covers the early yield break at the founding check. An iterator
        // runs its finally block on yield break, but the wipe and summary after the block are then
        // skipped.
        try
        {
            // --- the colony -----------------------------------------------------
            // Newcomers walking in would answer requests mid-test: off for the
            // run, back as it was afterwards.
            Config.ColonyConfig.NewcomersWalkIn.Value = false;

            // Clear the site before the huts go down.
            DevHelpers.ClearMonsters(origin, 70f, true);
            // No build cost is switched on before anything is placed. The hall and the first huts
            // are therefore created in a free world, which the window and Build now checks expect.
            WorldFree(true);

            var hall = DevHelpers.Place(Buildings.BuildingTypes.TownHall.PrefabName,
                origin + forward * 6f, flat, creator);
            var townHall = hall != null ? hall.GetComponent<Buildings.TownHallModule>() : null;
            // If the hall never founds within 20 s there is no colony id to work with. The run
            // records one FAIL and stops.
            yield return WaitFor(() => townHall != null && townHall.Founded, 20f,
                "the Town Hall to be founded");
            if (townHall == null || !townHall.Founded)
            {
                Check("A Town Hall is placed and founded", false);
                yield break;
            }
            DevHelpers.KeepNothing(hall);
            string colony = hall.ColonyId;
            // The hall is set to level 5 here. The Set level section takes it down to 1, and it is
            // raised to 5 again after the Build now items check.
            townHall.SetLevelForTest(5);

            // --- the creative window --------------------------------------------
            VikingColonies.Gui.Windows.TownHall.Open(hall);
            yield return new WaitForSeconds(1f);
            string text = VikingColonies.Gui.Windows.TownHall.TextForTest();
            VikingColonies.Gui.Windows.TownHall.Close();
            // The button label is looked up through Localization, so the check matches whatever
            // language the game runs in.
            Check($"In a No build cost world the Town Hall's window shows the creative buttons " +
                  $"(creative: {Colony.Creative.LocalIsCreative()}; " +
                  $"'Finish all now' shown: {text.Contains(Localization.instance.Localize("$vc_creative_finish_all"))})",
                Colony.Creative.LocalIsCreative() &&
                text.Contains(Localization.instance.Localize("$vc_creative_finish_all")));

            // --- build now ------------------------------------------------------
            // A level-3 pick places at level 3: every piece goes up at once, free.
            Vector3 lumby = origin + forward * 32f - right * 36f;
            // NoteForTest must come before Place. It records the picked type, level 3 and the
            // spot, and Place at that spot then starts a creative placement.
            VikingColonies.Construction.CreativePlacing.NoteForTest(Buildings.BuildingTypes.LumberjackHut, 3, lumby);
            var placed = DevHelpers.Place(Buildings.BuildingTypes.LumberjackHut.PrefabName, lumby, flat, creator);
            var placedSite = placed != null ? placed.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => placed != null && placed.Level >= 3 && placedSite.IsBuilt, 60f,
                "the hut to be built to level 3 at once");
            // After the wait the extra 3 s lets pieces settle before the stand report is read.
            yield return new WaitForSeconds(3f);
            // The level must be exactly 3. A hut that went past the picked level fails just as one
            // that fell short.
            Check($"A Lumberjack's Hut placed with level 3 picked goes up at once at level 3, " +
                  $"every piece standing (level {placed?.Level ?? 0}, stands: {StandNote(placedSite)})",
                placed != null && placed.Level == 3 && AllStand(placedSite));

            // A Forager's Hut placed at level 2 with a tree in the way clears the
            // tree and stands whole.
            Vector3 forager = origin + forward * 32f - right * 12f;
            // The tree is put 1.5 m to the right of the hut's spot, inside where the hut goes up,
            // and is given a second to settle before the hut is placed.
            var standingTree = ZNetScene.instance.GetPrefab("Beech1");
            var treeObj = standingTree != null
                ? DevHelpers.Planted(UnityEngine.Object.Instantiate(standingTree, forager + right * 1.5f + Vector3.up * 0.1f, Quaternion.identity))
                : null;
            yield return new WaitForSeconds(1f);
            Construction.CreativePlacing.NoteForTest(Buildings.BuildingTypes.ForagerHut, 2, forager);
            var foragerHut = DevHelpers.Place(Buildings.BuildingTypes.ForagerHut.PrefabName, forager, flat, creator);
            var foragerSite = foragerHut != null ? foragerHut.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => foragerHut != null && foragerHut.Level >= 2 && foragerSite.IsBuilt, 60f,
                "the Forager's Hut to be built to level 2");
            yield return new WaitForSeconds(3f);
            // treeObj == null uses Unity's overloaded equality, which is true once the tree object
            // has been destroyed. The check also needs the tree prefab to have been found, so a
            // missing prefab cannot pass as a cleared tree.
            Check($"A Forager's Hut placed at level 2 over a tree: the tree cleared, every piece standing " +
                  $"(tree there: {treeObj != null}, level {foragerHut?.Level ?? 0}, stands: {StandNote(foragerSite)})",
                standingTree != null && treeObj == null && foragerHut != null && foragerHut.Level == 2 &&
                AllStand(foragerSite));

            // Upgrade now pressed twice takes a level-1 Farm up two levels.
            Vector3 farm = origin + forward * 32f + right * 12f;
            Construction.CreativePlacing.NoteForTest(Buildings.BuildingTypes.Farm, 1, farm);
            var farmHut = DevHelpers.Place(Buildings.BuildingTypes.Farm.PrefabName, farm, flat, creator);
            var farmSite = farmHut != null ? farmHut.GetComponent<Construction.ConstructionModule>() : null;
            // The wait is for the level-1 build order to be Done, not for IsBuilt. The upgrades
            // that follow are then asked of a finished order.
            yield return WaitFor(() => farmSite != null && farmSite.Order != null && farmSite.Order.State == Core.BuildState.Done,
                60f, "the farm's build order to be done");
            // Both upgrade requests are sent in the same frame with no yield between them, and the
            // farm must end at exactly level 3, i.e. 1 + 2.
            farmSite?.RequestCreative(Core.CreativeAction.Upgrade);
            farmSite?.RequestCreative(Core.CreativeAction.Upgrade);
            yield return WaitFor(() => farmHut != null && farmHut.Level >= 3 && farmSite.IsBuilt, 90f,
                "the farm to reach level 3");
            yield return new WaitForSeconds(2f);
            Check($"Upgrade now pressed twice at once takes a level-1 Farm up two levels (level {farmHut?.Level ?? 0})",
                farmHut != null && farmHut.Level == 3);

            // --- take down now --------------------------------------------------
            farmSite?.RequestTakeDown();
            // Upgrade is asked only once the site reports it is being taken down. The 3 s wait
            // then gives any wrongly started upgrade time to show as a changed level.
            yield return WaitFor(() => farmSite != null && farmSite.IsTakingDown, 10f,
                "the farm to start being taken down");
            farmSite?.RequestCreative(Core.CreativeAction.Upgrade);
            yield return new WaitForSeconds(3f);
            Check($"Upgrade now on a hut being taken down changes nothing (level {farmHut?.Level ?? 0}, " +
                  $"taking down: {farmSite != null && farmSite.IsTakingDown})",
                farmHut != null && farmHut.Level == 3 && farmSite.IsTakingDown);
            {
                // Three of the farm's pieces knocked down before Repair is asked.
                var pieces = new List<Piece>();
                Piece.GetAllPiecesInRadius(farmHut.transform.position, 30f, pieces);
                // Only the first three matching pieces in the radius are removed, picked in the
                // order GetAllPiecesInRadius returned them. The list is copied before the loop
                // destroys anything.
                foreach (var p in pieces.Where(p => p != null && Construction.PiecePlacer.SiteOf(p.gameObject) == farmHut.Id).Take(3).ToList())
                    ZNetScene.instance.Destroy(p.gameObject);
            }
            yield return new WaitForSeconds(1f);
            // The count is taken after the knock-down and a second's wait, and Repair is then
            // asked. The check passes only if the count is unchanged after 3 s.
            int afterKnockedOff = Pieces(farmHut);
            farmSite?.RequestCreative(Core.CreativeAction.Repair);
            yield return new WaitForSeconds(3f);
            Check($"Repair now on a hut being taken down puts nothing back " +
                  $"({afterKnockedOff} pieces, then {Pieces(farmHut)})",
                Pieces(farmHut) == afterKnockedOff);
            // The take-down is cancelled, and the run waits for it to end before the Lumberjack's
            // Hut section starts.
            farmSite?.RequestCancelTakeDown();
            yield return WaitFor(() => farmSite == null || !farmSite.IsTakingDown, 10f,
                "the farm's take-down to end");

            // --- a build while an upgrade goes up ---------------------------------
            // The level-3 Lumberjack's Hut is asked for level 4 and, while that
            // goes up, for a build: Build must be refused as busy.
            int refusalsBefore = Construction.ConstructionModule.BusyRefusalsForTest;
            // Upgrade then Build are sent in the same frame, so Build arrives while the level-4
            // order is still going up.
            placedSite?.RequestCreative(Core.CreativeAction.Upgrade);
            placedSite?.RequestCreative(Core.CreativeAction.Build);
            yield return WaitFor(() => placed != null && placed.Level >= 4 && placedSite.Order != null &&
                                       placedSite.Order.State == Core.BuildState.Done,
                60f, "the hut's level 4 order to be done");
            yield return new WaitForSeconds(2f);
            // Passing needs at least one new busy refusal, and level 4 with every piece standing.
            // A Build that had been accepted would show as a level other than 4 or as missing
            // pieces.
            Check($"Build now while an upgrade is going up is refused as busy, and the upgrade stands whole " +
                  $"(busy answers {Construction.ConstructionModule.BusyRefusalsForTest - refusalsBefore}, " +
                  $"level {placed?.Level ?? 0}, stands: {StandNote(placedSite)})",
                Construction.ConstructionModule.BusyRefusalsForTest > refusalsBefore &&
                placed != null && placed.Level == 4 && AllStand(placedSite));

            // --- a boulder on the site ------------------------------------------
            // A rock of parts stands where a hut is to go up: Build now breaks
            // the parts in the way, and every piece still stands.
            Vector3 rocky = origin + forward * 10f - right * 36f;
            // Picks a rock prefab that has a MineRock5 part and whose name lacks "frac".
            // "rock4_forest" comes first, then "rock4_coast", then any other "rock4" name, then
            // the rest, with ties broken by name. If both named rocks exist, the forest one is
            // used.
            var chip = ZNetScene.instance.m_prefabs
                .Where(g => g != null && g.GetComponent<MineRock5>() != null && !g.name.Contains("frac"))
                .OrderBy(g => g.name == "rock4_forest" ? 0 : g.name == "rock4_coast" ? 1 : g.name.StartsWith("rock4") ? 2 : 3)
                .ThenBy(g => g.name).FirstOrDefault();
            // The rock goes 1.5 m to the right of the hut's spot, so some of its parts fall within
            // the 7 m counted by RockPartsNear.
            var chipObj = chip != null
                ? DevHelpers.Planted(UnityEngine.Object.Instantiate(chip, rocky + right * 1.5f, Quaternion.identity))
                : null;
            yield return new WaitForSeconds(1f);
            var rockyHut = DevHelpers.Place(Buildings.BuildingTypes.ForagerHut.PrefabName, rocky, flat, creator);
            var rockySite = rockyHut != null ? rockyHut.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => rockySite != null && rockySite.Order != null &&
                                       !string.IsNullOrEmpty(rockyHut.ColonyId), 20f,
                "the rocky site's order and colony");
            // Parts are counted once the site has an order and a colony, before Build now is
            // asked.
            int chipParts = RockPartsNear(chipObj, rocky, 7f);
            rockySite?.RequestCreative(Core.CreativeAction.Build);
            yield return WaitFor(() => rockySite != null && rockySite.Order != null &&
                                       rockySite.Order.State == Core.BuildState.Done, 60f,
                "the rocky site's order to be done");
            yield return new WaitForSeconds(3f);
            int chipPartsNow = RockPartsNear(chipObj, rocky, 7f);
            // Passing needs a rock to have been found, at least one part near the spot before, and
            // fewer parts after, along with a whole hut.
            Check($"Build now on a site with a boulder breaks its parts on the site " +
                  $"({(chip != null ? chip.name : "no rock of parts")}: {chipParts} parts " +
                  $"by the hut before, {chipPartsNow} after), every piece standing: {AllStand(rockySite)}",
                chip != null && chipParts > 0 && chipPartsNow < chipParts && AllStand(rockySite));
            // Ownership of the rock is claimed before it is destroyed, so the destroy is made by
            // the object's owner. The rock is then gone before the next section places anything.
            if (chipObj != null)
            {
                var chipView = chipObj.GetComponent<ZNetView>();
                if (chipView != null && chipView.IsValid()) chipView.ClaimOwnership();
                ZNetScene.instance.Destroy(chipObj);
            }

            // --- several open orders at once -------------------------------------
            // Seven sites opened at once and finished together by Finish all now.
            var opened = new List<Construction.ConstructionModule>();
            // Three kinds repeated make seven sites. The check below needs all seven to have been
            // placed.
            Buildings.BuildingType[] kinds =
            {
                Buildings.BuildingTypes.LumberjackHut, Buildings.BuildingTypes.ForagerHut,
                Buildings.BuildingTypes.Longhouse,     Buildings.BuildingTypes.LumberjackHut,
                Buildings.BuildingTypes.ForagerHut,    Buildings.BuildingTypes.Longhouse,
                Buildings.BuildingTypes.LumberjackHut,
            };
            for (int i = 0; i < kinds.Length; i++)
            {
                // Integer division and remainder lay the seven sites out four to a row, 24 m
                // apart. For example, i = 5 gives row 5 / 4 = 1 and column 5 % 4 = 1, so it goes
                // 58 + 24 = 82 m forward and -36 + 24 = -12 m to the right.
                var at = origin + forward * (58f + i / 4 * 24f) + right * (-36f + i % 4 * 24f);
                var h = DevHelpers.Place(kinds[i].PrefabName, at, flat, creator);
                if (h != null) opened.Add(h.GetComponent<Construction.ConstructionModule>());
            }
            yield return WaitFor(() => opened.All(s => s != null && s.Order != null), 15f,
                "every opened site's order");

            // Two seconds of ordinary frames to compare with; then the worst frame
            // while Finish all now works must stay short.
            float worst = 0f, worstSoFar = 0f;
            while (worstSoFar < 2f)
            {
                yield return null;
                worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                worstSoFar += Time.unscaledDeltaTime;
            }
            // Finish all now is asked of the hall. The next loop tracks the longest frame until
            // every opened site is built or 45 s of real time pass.
            townHall.FinishAllNow();
            float worstFinishing = 0f;
            worstSoFar = 0f;
            while (worstSoFar < 45f && !opened.All(s => s != null && s.IsBuilt))
            {
                yield return null;
                worstFinishing = Mathf.Max(worstFinishing, Time.unscaledDeltaTime);
                worstSoFar += Time.unscaledDeltaTime;
            }
            int finishedCount = opened.Count(s => s != null && s.IsBuilt);
            // The check passes if all seven of seven finished and no frame while finishing took
            // 1.5 s or more. The frame measured before is printed for comparison only.
            Check($"Finish all now finishes 7 open orders without a stall " +
                  $"({finishedCount} of {opened.Count} done; the worst frame {worstFinishing * 1000f:0} ms, " +
                  $"{worst * 1000f:0} ms before)",
                opened.Count == 7 && finishedCount == 7 && worstFinishing < 1.5f);

            // --- the hall at any level --------------------------------------------
            int turtlepiles = Pieces(hall);
            // Each level change is given at most 5 s. The level in between is recorded before the
            // second request.
            townHall.RequestCreative(Core.HallCreativeAction.SetLevel, 3);
            yield return WaitFor(() => hall.Level == 3, 5f, "the hall at level 3");
            int levelThen = hall.Level;
            townHall.RequestCreative(Core.HallCreativeAction.SetLevel, 1);
            yield return WaitFor(() => hall.Level == 1, 5f, "the hall back at level 1");
            yield return new WaitForSeconds(2f);
            Check($"Set level takes the Town Hall to 3 and back to 1, " +
                  $"and nothing built goes (levels {levelThen} then {hall.Level}; the camp's pieces " +
                  $"{turtlepiles} then {Pieces(hall)})",
                levelThen == 3 && hall.Level == 1 && Pieces(hall) >= turtlepiles);

            // The settler cap is set to two above the current count, and five are asked for. For
            // example, with 4 settlers the cap becomes 6, so exactly 6 must be counted after 3 s.
            int settlers = Settlers(colony);
            Config.ColonyConfig.MaxSettlers.Value = settlers + 2;
            townHall.RequestCreative(Core.HallCreativeAction.AddSettlers, 5);
            yield return new WaitForSeconds(3f);
            Check($"Add 5 settlers with room for 2 brings 2 ({settlers} then {Settlers(colony)})",
                Settlers(colony) == settlers + 2);
            // The original cap is put back and five more settlers are asked for. Only the
            // cap-limited request above is checked.
            Config.ColonyConfig.MaxSettlers.Value = maxSettlers;
            townHall.RequestCreative(Core.HallCreativeAction.AddSettlers, 5);
            yield return new WaitForSeconds(2f);

            // --- building for free ----------------------------------------------
            // A Builder's Hut goes up first and its chest and the hall's are
            // emptied, so a builder puts a Lumberjack's Hut up with no materials.
            Vector3 store = origin - forward * 26f - right * 20f;
            // The Builder's Hut is placed through a level-1 creative placement and waited on until
            // its order is Done.
            Construction.CreativePlacing.NoteForTest(Buildings.BuildingTypes.BuilderHut, 1, store);
            var storehouse = DevHelpers.Place(Buildings.BuildingTypes.BuilderHut.PrefabName, store, flat, creator);
            var storehouseSite = storehouse != null ? storehouse.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => storehouseSite != null && storehouseSite.Order != null &&
                                       storehouseSite.Order.State == Core.BuildState.Done, 60f,
                "the Builder's Hut's order to be done");
            DevHelpers.KeepNothing(storehouse);
            // Both chests are emptied after the Builder's Hut is done, so the hut built next has
            // no materials to draw on anywhere in the colony.
            storehouse?.GetComponent<Container>()?.GetInventory()?.RemoveAll();
            hall.GetComponent<Container>()?.GetInventory()?.RemoveAll();
            // This Lumberjack's Hut is placed without NoteForTest, so it opens as an ordinary
            // order for a builder to work through. The wait allows up to 150 s for three pieces.
            var builderHut = DevHelpers.Place(Buildings.BuildingTypes.LumberjackHut.PrefabName,
                origin - forward * 26f + right * 12f, flat, creator);
            var builderSite = builderHut != null ? builderHut.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => builderSite != null && builderSite.Order != null &&
                                       builderSite.Order.DoneCount >= 3, 150f,
                "three pieces built for free");
            Check($"In a No build cost world a builder puts pieces up with no materials anywhere " +
                  $"({builderSite?.Order?.DoneCount ?? 0} " +
                  $"up, state {builderSite?.Order?.State})",
                builderSite != null && builderSite.Order != null && builderSite.Order.DoneCount >= 3);
            // RemainingNeeds is read only while the order is still open. If it already finished,
            // left is -1 and the check fails, because only an open order listing zero kinds
            // passes.
            int left = builderSite != null && builderSite.Order != null &&
                       builderSite.Order.State != Core.BuildState.Done
                ? builderSite.RemainingNeeds().Count : -1;
            // The upgrade preview is taken of the level-4 Lumberjack's Hut from earlier, and it
            // must list no needs at all.
            var through = placedSite != null ? placedSite.PreviewUpgrade() : null;
            Check($"In a No build cost world an open order and an upgrade need no materials (the open order " +
                  $"lists {left} kinds; the upgrade to level {through?.Level} lists {through?.Needs.Count})",
                left == 0 && through != null && through.Needs.Count == 0);

            // --- Build now keeps what lies on the site ----------------------------
            // Iron dropped on a site and Bronze in a chest left there are still in
            // the world after the site is built at once.
            Vector3 itemsSiteAt = origin - forward * 8f + right * 30f;
            var itemsHut = DevHelpers.Place(Buildings.BuildingTypes.ForagerHut.PrefabName,
                itemsSiteAt, flat, creator);
            var itemsSite = itemsHut != null ? itemsHut.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => itemsSite != null && itemsSite.Order != null &&
                                       !string.IsNullOrEmpty(itemsHut.ColonyId), 20f,
                "the items site's order and colony");
            // The before counts are taken before anything is dropped. Items already in the
            // colony's stores or hands are therefore part of the baseline.
            int ironBefore = Anywhere("Iron", itemsSiteAt, colony);
            int bronzeBefore = Anywhere("Bronze", itemsSiteAt, colony);

            if (itemsSite != null && itemsSite.Order != null)
            {
                Vector3 beside = Centre(itemsSite, itemsHut);
                var iron = ObjectDB.instance.GetItemPrefab("Iron");
                // The item data is cloned and its drop prefab set, so the dropped stack carries
                // the name "Iron" that Anywhere matches on.
                var ironData = iron.GetComponent<ItemDrop>().m_itemData.Clone();
                ironData.m_dropPrefab = iron;
                ItemDrop.DropItem(ironData, 20, beside + right * 1.5f + Vector3.up * 0.3f,
                    Quaternion.identity);
                // A chest placed for a site that doesn't exist.
                var chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                // The chest is placed under a site id that no building uses. Its Bronze is counted
                // by Anywhere only once it lies on the ground, sits in a colony store, or is
                // carried.
                var chestObj = chest != null
                    ? Construction.PiecePlacer.Place(chest, beside - right * 1.5f, flat, "vc_creativetest_gone", creator)
                    : null;
                var chestInv = chestObj?.GetComponent<Container>()?.GetInventory();
                chestInv?.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 10);
                yield return new WaitForSeconds(1f);
                itemsSite.RequestCreative(Core.CreativeAction.Build);
                yield return WaitFor(() => itemsSite.Order != null && itemsSite.Order.State == Core.BuildState.Done, 60f,
                    "the items site's order to be done");
                yield return new WaitForSeconds(3f);
            }
            int ironAfter = Anywhere("Iron", itemsSiteAt, colony);
            int bronzeAfter = Anywhere("Bronze", itemsSiteAt, colony);
            // Both counts must rise by exactly the amounts put down, 20 Iron and 10 Bronze, and
            // the site must be built.
            Check($"Build now keeps what lies on the site: 20 Iron lying there and a leftover chest's 10 Bronze " +
                  $"(Iron {ironBefore} then {ironAfter}, Bronze {bronzeBefore} then {bronzeAfter}; " +
                  $"built: {itemsSite != null && itemsSite.IsBuilt})",
                itemsSite != null && itemsSite.IsBuilt && ironAfter == ironBefore + 20 &&
                bronzeAfter == bronzeBefore + 10);
            // The hall goes back to level 5 after Set level left it at 1, before the upgrade
            // section runs.
            townHall.SetLevelForTest(5);
            yield return new WaitForSeconds(1f);

            // --- a red site refuses Upgrade now -----------------------------------
            // Another building's wall stands inside the Forager's Hut's next level,
            // so its upgrade site is red and Upgrade now must start nothing.
            int foragerLevel = foragerHut != null ? foragerHut.Level : 0;
            var wall = ZNetScene.instance.GetPrefab("woodwall");
            // The wall is placed at the Forager's Hut's centre but under the hall's Id. It
            // therefore belongs to another building while standing inside the hut's next level.
            var owned = foragerHut != null && wall != null
                ? Construction.PiecePlacer.Place(wall, Centre(foragerSite, foragerHut), flat, hall.Id, creator)
                : null;
            yield return new WaitForSeconds(1f);
            // The preview is taken before Upgrade now is asked, so its colour reflects the wall
            // and not any upgrade that might have started.
            var plan = foragerSite != null ? foragerSite.PreviewUpgrade() : null;
            foragerSite?.RequestCreative(Core.CreativeAction.Upgrade);
            bool builderDetoured = false;
            float watched = 0f;
            // The site is polled every 0.25 s for 5 s, i.e. 20 looks. builderDetoured stays true
            // if any single look saw the site upgrading.
            while (watched < 5f)
            {
                yield return new WaitForSeconds(0.25f);
                builderDetoured |= foragerSite != null && foragerSite.IsUpgrading;
                watched += 0.25f;
            }
            Check($"Upgrade now is refused while the next level's site is red (another building's wall inside: " +
                  $"{(plan != null ? plan.Site.Colour.ToString() : "no preview")}; " +
                  $"an upgrade started: {builderDetoured}; level {foragerLevel} then {foragerHut?.Level ?? 0})",
                owned != null && plan != null && plan.Site.Colour == Core.SiteColour.Red &&
                !builderDetoured && foragerHut != null && foragerHut.Level == foragerLevel);
            // The wall is removed and monsters are cleared around the Lumberjack's Hut before the
            // repair section works there.
            if (owned != null) ZNetScene.instance.Destroy(owned);
            if (placed != null) DevHelpers.ClearMonsters(placed.transform.position, 40f);

            // Repair at the site: knock the hut's highest piece down and leave a
            // plant on the site, then ask Repair now.
            var hutPieces = new List<Piece>();
            if (placed != null) Piece.GetAllPiecesInRadius(placed.transform.position, 30f, hutPieces);
            // The highest piece of the hut that has a WearNTear is chosen. Its prefab name is kept
            // for the check line, and an empty name makes the check fail.
            var fallen = placed != null
                ? hutPieces.Where(p => p != null && Construction.PiecePlacer.SiteOf(p.gameObject) == placed.Id &&
                                       p.GetComponent<WearNTear>() != null)
                        .OrderByDescending(p => p.transform.position.y).FirstOrDefault()
                : null;
            string fallenName = fallen != null ? Utils.GetPrefabName(fallen.gameObject) : "";

            // A plant for the site to leave behind.
            var plant = ZNetScene.instance.GetPrefab("Pickable_Dandelion");
            // The dandelion is put 1.5 m right of the hut's centre. The check later requires it to
            // still exist, using Unity's null test for destroyed objects.
            var plantObj = plant != null && placed != null
                ? UnityEngine.Object.Instantiate(plant, Centre(placedSite, placed) + right * 1.5f, Quaternion.identity)
                : null;
            if (fallen != null)
            {
                var nv = fallen.GetComponent<ZNetView>();
                // Ownership is claimed only when another peer holds the piece, and then the piece
                // is destroyed.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(fallen.gameObject);
            }
            yield return new WaitForSeconds(1f);
            // CheckForRepair is called directly, and whether it opened a repair order is read
            // before Repair now is asked.
            placedSite?.CheckForRepair();
            bool repairing = placedSite != null && placedSite.Order != null &&
                             placedSite.Order.Kind == Core.OrderKind.Repair &&
                             placedSite.Order.State != Core.BuildState.Done;
            placedSite?.RequestCreative(Core.CreativeAction.Repair);
            yield return WaitFor(() => placedSite != null && placedSite.Order != null &&
                                       placedSite.Order.Kind == Core.OrderKind.Repair &&
                                       placedSite.Order.State == Core.BuildState.Done, 30f,
                "a repair order on the hut");
            yield return new WaitForSeconds(2f);
            // The check needs a fallen piece, a repair order opened by CheckForRepair, that order
            // Done, and the plant still present.
            Check($"Repair now puts a fallen piece back and leaves a plant on the site " +
                  $"(knocked off: '{fallenName}'; a repair opened: {repairing}; " +
                  $"then {placedSite?.Order?.Kind} {placedSite?.Order?.State}; the plant still there: {plantObj != null})",
                fallenName.Length > 0 && repairing &&
                placedSite.Order != null && placedSite.Order.Kind == Core.OrderKind.Repair &&
                placedSite.Order.State == Core.BuildState.Done &&
                plantObj != null);

            // A settler standing where the piece goes up is out of its way before
            // it is.
            var wedgeAt = origin - forward * 52f - right * 4f;
            var wedgeHut = DevHelpers.Place(Buildings.BuildingTypes.ForagerHut.PrefabName, wedgeAt, flat, creator);
            var wedgeSite = wedgeHut != null ? wedgeHut.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => wedgeSite != null && wedgeSite.Order != null &&
                                       !string.IsNullOrEmpty(wedgeHut.ColonyId), 20f,
                "the wedge site's order and colony");

            // Picks the first owned settler of the colony whose job is not builder. If there is
            // none, the section is skipped and the check fails.
            var standing = Citizens.Citizen.All.FirstOrDefault(c =>
                c != null && c.IsOwner && c.Record.ColonyId == colony && c.Record.Job != "builder");
            var standingAi = standing != null ? standing.GetComponent<AI.CitizenAI>() : null;
            // True when any valid planned piece of the wedge site, at its planned position and
            // rotation, covers the settler's body according to PiecePlacer.Covers.
            bool UnderAPiece() => standing != null && wedgeSite != null && wedgeSite.Plan.Any(p =>
            {
                var fp = p.IsValid ? Construction.PiecePlacer.Prefab(p.Prefab) : null;
                return fp != null &&
                       Construction.PiecePlacer.Covers(fp, new Vector3(p.Position.X, p.Position.Y, p.Position.Z),
                           new Quaternion(p.Rotation.X, p.Rotation.Y, p.Rotation.Z, p.Rotation.W),
                           standing.Body);
            });
            bool movedOut = false;
            if (wedgeSite != null && wedgeSite.Order != null && standingAi != null)
            {
                // The settler's AI is paused for up to 150 s so it stays where it is put. It is
                // released with PauseForTest(0) once the section ends.
                standingAi.PauseForTest(150f);
                // A planned floor piece is preferred as the spot, then any valid planned piece,
                // then the footprint centre. The height is taken from the ground there.
                var where = wedgeSite.Plan.FirstOrDefault(p => p.IsValid && p.Prefab.Contains("floor")) ??
                    wedgeSite.Plan.FirstOrDefault(p => p.IsValid);
                var foot = where != null
                    ? new Vector3(where.Position.X, 0f, where.Position.Z)
                    : Centre(wedgeSite, wedgeHut);
                foot.y = ZoneSystem.instance.GetGroundHeight(foot);
                standingAi.PlaceForTest(foot);
                yield return new WaitForSeconds(1f);
                // Despite its name, movedOut records that the settler does stand under a planned
                // piece before Build now. The check needs it true before and false after.
                movedOut = UnderAPiece();
                wedgeSite.RequestCreative(Core.CreativeAction.Build);
                yield return WaitFor(() => wedgeSite.Order != null &&
                                           wedgeSite.Order.State == Core.BuildState.Done, 90f,
                    "the wedge site's order to be done");
                yield return new WaitForSeconds(2f);
            }
            bool movedOutAfter = UnderAPiece();
            standingAi?.PauseForTest(0f);
            Check($"A settler standing where a building goes up at once is moved out first (" +
                  $"{standing?.CitizenName}: where a piece goes first {movedOut}; built " +
                  $"{wedgeSite?.Order?.State}; a piece over them after {movedOutAfter})",
                movedOut && wedgeSite.Order != null && wedgeSite.Order.State == Core.BuildState.Done &&
                !movedOutAfter);

            // The player goes to a far spot, and the Storehouse goes up beside it.
            var farSpot = origin - forward * 40f + right * 26f;
            var parkedAt = origin - forward * 52f + right * 26f;
            // Moves the player away from the start before the Storehouse goes up beside the far
            // spot. The run waits until the player is within 4 m of it.
            GotoCommand.Go(player, farSpot, parkedAt);
            yield return WaitFor(() => Utils.DistanceXZ(player.transform.position, farSpot) < 4f, 15f,
                "the player to be moved to the far spot");

            // --- Hugin's tip follows what's there, not what was asked ------------
            SelfTest.ForgetTipForTest(player, "vc_tip_storehouse");
            SelfTest.ForgetTipForTest(player, "vc_tip_builder");
            VikingColonies.Gui.HuginTips.Unqueue("vc_tip_storehouse");
            VikingColonies.Gui.HuginTips.Unqueue("vc_tip_builder");
            VikingColonies.Gui.HuginTips.ForgetOffersForTest();
            Construction.CreativePlacing.NoteForTest(Buildings.BuildingTypes.Storehouse, 1, parkedAt);
            // The Storehouse is placed at level 1 through creative placement, with a starting
            // raise taken from SiteSurvey for that building type.
            var builtStore = DevHelpers.Place(Buildings.BuildingTypes.Storehouse.PrefabName,
                parkedAt, flat, creator, Construction.SiteSurvey.StartRaise(Buildings.BuildingTypes.Storehouse));
            var builtStoreSite = builtStore != null ? builtStore.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => builtStoreSite != null && builtStoreSite.IsBuilt && builtStore.Level >= 1 &&
                                       VikingColonies.Gui.HuginTips.Queued("vc_tip_storehouse"), 60f,
                "the Storehouse built and Hugin's tip queued");
            bool storehouseTip = VikingColonies.Gui.HuginTips.Queued("vc_tip_storehouse");
            // The builder's tip counts as given whether it is still queued or was already offered.
            bool builderTip = VikingColonies.Gui.HuginTips.Queued("vc_tip_builder")
                            || VikingColonies.Gui.HuginTips.OfferedForTest.Contains("vc_tip_builder");
            VikingColonies.Gui.HuginTips.Unqueue("vc_tip_storehouse");
            GotoCommand.Go(player, origin, origin + forward * 5f);
            yield return WaitFor(() => Utils.DistanceXZ(player.transform.position, origin) < 4f, 15f,
                "the player back at the start");
            Check($"A Storehouse placed already built still gets Hugin's storehouse tip, never the builder's " +
                  $"(built {builtStoreSite != null && builtStoreSite.IsBuilt}, " +
                  $"storehouse tip {storehouseTip}, builder tip {builderTip})",
                builtStoreSite != null && builtStoreSite.IsBuilt && storehouseTip && !builderTip);

            // --- meals ----------------------------------------------------------
            // Meals off holds only while the world has No build cost.
            townHall.RequestCreative(Core.HallCreativeAction.EatOff, 1);
            yield return new WaitForSeconds(1f);
            bool eatThen = Colony.Creative.SettlersEat(colony);

            WorldFree(false);
            yield return new WaitForSeconds(0.5f);
            bool eatsAgain = Colony.Creative.SettlersEat(colony);
            bool builtFree = Colony.Creative.BuildersFree();
            // With the flag gone, eating must fall back to the configured SettlersEat value, and
            // builders must no longer be free.
            Check($"Meals off spare the colony only while the world has No build cost (eat then: {eatThen}; " +
                  $"with the setting gone: {eatsAgain}, builders free: {builtFree})",
                !eatThen && eatsAgain == Config.ColonyConfig.SettlersEat.Value && !builtFree);

            // --- not an admin, no No build cost ----------------------------------
            // Every creative request must be refused.
            Colony.Creative.TestNonAdmin = true;
            var refusedAt = origin + forward * 10f + right * 36f;
            var refused = DevHelpers.Place(Buildings.BuildingTypes.LumberjackHut.PrefabName, refusedAt, flat, creator);
            var refusedSite = refused != null ? refused.GetComponent<Construction.ConstructionModule>() : null;
            yield return WaitFor(() => refusedSite != null && refusedSite.Order != null, 10f,
                "the refused site's order");
            // The state is recorded before the requests: the new order's done count, or -1 without
            // an order, the hut's level, the hall's level and the settler count.
            int doneBefore = refusedSite != null && refusedSite.Order != null ? refusedSite.Order.DoneCount : -1;
            int levelBefore = placed != null ? placed.Level : 0;
            int hallBefore = hall.Level;
            int settlersBefore = Settlers(colony);
            // Build, Upgrade, Set level, Add settlers and Finish all now are all sent in one
            // frame. Five seconds then let any accepted one show.
            refusedSite?.RequestCreative(Core.CreativeAction.Build);
            placedSite?.RequestCreative(Core.CreativeAction.Upgrade);
            townHall.RequestCreative(Core.HallCreativeAction.SetLevel, 4);
            townHall.RequestCreative(Core.HallCreativeAction.AddSettlers, 1);
            townHall.FinishAllNow();
            yield return new WaitForSeconds(5f);
            Check($"Without No build cost and not an admin, every creative request is refused " +
                  $"(the open order {doneBefore} then {refusedSite?.Order?.DoneCount} up; " +
                  $"a hut level {levelBefore} then {placed?.Level ?? 0}; the Town Hall {hallBefore} " +
                  $"then {hall.Level}; settlers {settlersBefore} then {Settlers(colony)})",
                refusedSite != null && refusedSite.Order != null &&
                refusedSite.Order.State != Core.BuildState.Done &&
                refusedSite.Order.DoneCount == doneBefore &&
                placed != null && placed.Level == levelBefore &&
                hall.Level == hallBefore && Settlers(colony) == settlersBefore);
            // The non-admin flag is cleared before the hut window check. The finally block clears
            // it again in case the run left early.
            Colony.Creative.TestNonAdmin = false;

            // With No build cost off, a hut's window shows no creative buttons.
            VikingColonies.Gui.Windows.Hut.Open(placed);
            yield return new WaitForSeconds(1f);
            string hutText = VikingColonies.Gui.Windows.Hut.TextForTest();
            VikingColonies.Gui.Windows.Hut.Close();
            Check($"Without No build cost and free building, a hut's window shows no creative buttons " +
                  $"(creative: {Colony.Creative.LocalIsCreative()})",
                !Colony.Creative.LocalIsCreative() &&
                !hutText.Contains(Localization.instance.Localize("$vc_creative_upgrade")));
        }
        finally
        {
            // --- restore what the world was given --------------------------------
            Colony.Creative.TestNonAdmin = false;
            WorldFree(freeWasOn);
            Config.ColonyConfig.MaxSettlers.Value = maxSettlers;
            Config.ColonyConfig.NewcomersWalkIn.Value = walkInWas;
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        yield return new WaitForSeconds(1f);
        // The 110 m radius reaches every spot used. The farthest, the second row of open orders at
        // 82 m forward and 36 m to the left, is about 90 m from the start.
        string wiped = DevHelpers.WipeColonies(origin, 110f);
        Log.Event($"vc_creativetest: removed what it made: {wiped}");
        // The summary shows the totals from Check for this run only.
        Log.Event($"vc_creativetest: done — {s_pass} passed, {s_fail} failed");
    }
}
