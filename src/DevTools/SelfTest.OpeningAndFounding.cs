/*
 * Runs an in-game self-test as three coroutines that share fields on the partial class. Opening
 * runs first: it pins the test conditions and resets the pass and fail counters, checks tips,
 * start-up lookups and how our Harmony patches are ordered, and records where the player stands
 * and how many citizens already exist. FoundTheColony uses that spot and count to place a Town
 * Hall and a Builder's Hut, and leaves hall, colony, builderHut and builderSite for later steps.
 * LevelsAndChests also uses the hut and site set once the first Lumberjack's Hut is finished, to
 * test level gates, the feedback ask, the upgrade, chest rows and a chest change written
 * elsewhere.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Gui;
using static VikingColonies.Gui.Windows;
using VikingColonies.Jobs;
using Cfg = VikingColonies.Config.ColonyConfig;

namespace VikingColonies.DevTools;

internal sealed partial class SelfTest
{
    // Level and remote-change tests (run after the first hut is finished)
    private IEnumerator LevelsAndChests()
    {
        Check($"A new Lumberjack's Hut is level 1 (level {hut.Level})", hut.Level == 1);
        List<ReplantLine> before = ReplantList.For(hut);
        // This passes only if the level-1 list both offers at least one kind and greys at least
        // one kind that needs level 2.
        Check($"A level-1 Lumberjack's Hut offers {before.Count(l => l.Offered)} kinds to replant and greys {before.Count(l => l.NeedsLevel == 2)} until level 2",
            before.Any(l => l.Offered) && before.Any(l => l.NeedsLevel == 2));

        // The gate: the Lumberjack's Hut can go no higher than its Builder's Hut
        bool hallLevelsWas = Cfg.HallLevels.Value;
        Cfg.HallLevels.Value = false;                        // these huts' gates are about Builder and hut levels
        UpgradeLock gate;
        try
        {
            // While the Builder's Hut is still level 1, the only answer that passes is
            // BuilderTooLow.
            UpgradeLock tooEarly = site.UpgradeCheck();
            Check($"A level-1 Builder's Hut can't take the Lumberjack's Hut to level 2 ({tooEarly})", tooEarly == UpgradeLock.BuilderTooLow);
            Feedback.Close();
            FeedbackAsker.ArmForTest(false);
            yield return new WaitForSeconds(3);
            builderSite.RequestUpgradeNow();
            float waited = 0;
            // This polls every half second and gives up after 40 seconds. The check below reads
            // the real level, so a timeout shows up as a failure rather than a hang.
            while (builderHut.Level < 2 && waited < 40) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            Check($"vc_build upgrade took the Builder's Hut to level 2 (level {builderHut.Level})", builderHut.Level == 2);
            waited = 0;
            while (!Feedback.IsOpen && waited < 15) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
            string invitation = Feedback.TextForTest();
            // This passes only if the prompt is in its asking state, shows the localised "not now"
            // label and the asker has recorded that it asked.
            Check($"The feedback ask came when a hut near the player reached level 2, with Not now ({invitation}; {FeedbackAsker.StateForTest()})",
                Feedback.Asking && invitation.Contains(Localization.instance.Localize("$vc_feedback_not_now")) && FeedbackAsker.AskedForTest);
            // If the ask did not show, the asker is disarmed at once. If it did show, it stays
            // armed so the later check can prove it does not come a second time.
            if (!Feedback.Asking) FeedbackAsker.DisarmForTest();
            Feedback.Close();
            // The gate is read inside the try block while the setting is still off, and it is
            // checked only after the setting is restored.
            gate = site.UpgradeCheck();
        }
        finally { Cfg.HallLevels.Value = hallLevelsWas; }
        Check($"Then the Lumberjack's Hut may go to level 2 ({gate})", gate == UpgradeLock.None);

        // Upgrade this hut to level 2 and let its level-2 building go up; no old pieces may be left
        site.RequestUpgradeNow();
        float w = 0;
        while (hut.Level < 2 && w < 40) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
        // The fixed 10 seconds after the level change gives the level-2 building time to go up
        // before its pieces are counted.
        yield return new WaitForSeconds(10);
        int added = site.Plan.Count(p => p.IsValid);
        // A piece counts as built only when it is valid in the plan and a standing piece is found
        // for it. The check needs built to equal added, for example 14 of 14.
        int built = site.Plan.Count(p => p.IsValid && PiecePlacer.FindStanding(p) != null);
        int oldLeft = OldPiecesLeft(site);
        Check($"The Lumberjack's Hut is level 2 with its level-2 building ({built} of {added} pieces up, {oldLeft} old pieces left)",
            hut.Level == 2 && built == added && oldLeft == 0);
        yield return new WaitForSeconds(DoorwayHalfWidth);
        // A level-2 chest should have three rows plus one RowsPerLevel step. With RowsPerLevel at
        // 2, that is 5 rows.
        Check($"The level-2 Lumberjack's Hut's chest has {hut.Storage.Rows} rows", hut.Storage.Rows == 3 + Cfg.RowsPerLevel.Value);
        Check("The saga tells the Lumberjack's Hut is now level 2", SagaHas(hall, "level", BuildingTypes.LumberjackHut.NameToken, "2"));
        Check("The feedback ask didn't come again for the second hut at level 2 (" + FeedbackAsker.StateForTest() + ")",
            !Feedback.IsOpen && FeedbackAsker.AskedForTest);
        FeedbackAsker.DisarmForTest();

        // A change written to this hut's chest elsewhere just before a delivery is kept next to the delivery
        int flintBefore = Count(hut.Storage.Contents(), "Flint");
        // The flint is written to the chest's container the way a change made elsewhere would be.
        // The resin deposit then sets off the reload this test is about.
        DevHelpers.WriteRemoteChange(hut.GetComponent<Container>(), "Flint", 3);
        CarryLoad extra = new();
        extra.Add("Resin", 2);
        hut.Storage.TryDeposit(extra, null);                         // the delivery reload this change waits for
        yield return new WaitForSeconds(DoorwayHalfWidth);
        Dictionary<string, int> survived = hut.Storage.Contents();
        // Flint must rise by exactly the 3 written elsewhere, for example from 4 to 7. Resin is
        // only required to be at least 2, since the chest may already hold some.
        Check($"A change saved elsewhere just before a delivery is kept (flint {flintBefore} -> {Count(survived, "Flint")}, resin {Count(survived, "Resin")})",
            Count(survived, "Flint") == flintBefore + 3 && Count(survived, "Resin") >= 2);
        // At level 2 the radius is one RadiusPerLevel step past the base: a base of 20 with a 5
        // step gives 25. Approximately allows for float rounding.
        Check($"A level-2 lumberjack works {LumberjackJob.WorkRadiusOf(hut):0} m around his hut",
            Mathf.Approximately(LumberjackJob.WorkRadiusOf(hut), Cfg.WorkRadius.Value + Cfg.RadiusPerLevel.Value));
    }

    // Opening: tools, records, out of the way; wait out the first citizen pass; check what they left
    private IEnumerator Opening()
    {
        // The owner id of our Harmony patches, used below to tell our patches apart from other
        // add-ons' patches.
        const string ourId = "welvobex.vikingcolonies";
        AI.CitizenAI.RaidForTest = false;
        // The newcomer setting is saved in a static field before it is forced off, so it can be
        // put back when the test ends.
        s_walkInWas = Cfg.NewcomersWalkIn.Value;
        Cfg.NewcomersWalkIn.Value = false;
        Citizens.MoodTracker.HoldForTest = true;
        // Time held at noon under a clear sky
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");
        // Resetting the counters makes a repeated run report only its own results.
        s_pass = s_fail = 0;
        Log.Event("vc_selftest: starting (stand on flat ground in a test world)");

        // Hugin's tips go through the game's own tutorial prompt
        bool tipListed = HuginTips.Registered;
        ForgetTipForTest(player, "vc_tip_night");                 // a player who already saw it elsewhere would teach nothing
        HuginTips.Unqueue("vc_tip_night");
        HuginTips.Show("vc_tip_night");
        // Whether the tip was queued is read before it is taken off the queue again, so the test
        // does not leave a tip waiting to show.
        bool tipShown = HuginTips.Queued("vc_tip_night");
        HuginTips.Unqueue("vc_tip_night");
        Check($"Hugin's tips are in the game's tutorial list and showing one queues it for Hugin (listed: {tipListed}, queued: {tipShown})", tipListed && tipShown);

        // A renamed piece or item makes GameCheck point at the part it needed
        int gameMissing = GameCheck.Missing.Count + GameCheck.MissingForTests.Count;
        // The text gives the found count as the total minus both missing lists, for example 40 of
        // 42, and names anything missing or failed.
        Check($"Every game part the mod reads was found at start-up, and every part of the start-up ran ({GameCheck.Count - gameMissing} of {GameCheck.Count}" +
              (gameMissing > 0 ? "; missing: " + string.Join(", ", GameCheck.Missing.Concat(GameCheck.MissingForTests)) : "") +
              (GameCheck.StartupFailures.Count > 0 ? "; failed: " + string.Join(", ", GameCheck.StartupFailures) : "") + ")",
            gameMissing == 0 && GameCheck.StartupFailures.Count == 0);

        // On a chest, our Shift+E prefix must run first and our hover postfixes last
        Patches chestUse = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.Interact)));
        Patches chestHover = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)));
        Patch ourUse = chestUse?.Prefixes.FirstOrDefault(h => h.owner == ourId);
        Patch ourHover = chestHover?.Postfixes.FirstOrDefault(h => h.owner == ourId);
        // GetPatchInfo returns null for a method that nobody has patched. Empty collections stand
        // in for it, so the Where and Concat calls don't throw.
        List<Patch> ourHovers = (chestHover?.Postfixes ?? new ReadOnlyCollection<Patch>(new List<Patch>())).Where(h => h.owner == ourId).ToList();
        string otherPatches = string.Join(", ", (chestUse?.Prefixes ?? new ReadOnlyCollection<Patch>(new List<Patch>()))
            .Concat(chestHover?.Postfixes ?? new ReadOnlyCollection<Patch>(new List<Patch>()))
            .Where(h => h.owner != ourId).Select(h => $"{h.owner} {h.priority}").ToArray());
        // Harmony runs higher-priority prefixes first, so every other prefix must be at or below
        // our 800. Postfixes with higher priority also run earlier, so ours at 0 need every other
        // postfix to be at or above 0. Because of that rule, the last clause only reaches other
        // postfixes at exactly 0, and ours must list each of their owners in "after".
        Check($"On a chest our Shift+E hook goes first and our hover lines last (ours: Shift+E {ourUse?.priority}, hover {string.Join("/", ourHovers.Select(h => h.priority))}; " +
              $"others there: {(otherPatches.Length > 0 ? otherPatches : "none")})",
            ourUse != null && ourHover != null && ourUse.priority == 800 &&
            ourHovers.All(h => h.priority == 0) &&
            chestUse!.Prefixes.All(h => h.owner == ourId || h.priority <= ourUse!.priority) &&
            chestHover!.Postfixes.All(h => h.owner == ourId || h.priority >= ourHover!.priority) &&
            ourHovers.All(h => h.after != null && h.after.Contains("shudnal.MyLittleUI")) &&   // and after MyLittleUI's
            chestHover!.Postfixes                                                            // and after every other postfix at or below their priority
                .Where(o => o.owner != ourId && o.priority <= 0)
                .All(o => ourHovers.All(h => h.after != null && h.after.Contains(o.owner))));

        // Our Shift+E on any colony building (the player's use) must run first
        Patches useAnything = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) }));
        Patch ourPlayerUse = useAnything?.Prefixes.FirstOrDefault(p => p.owner == ourId);
        string others = string.Join(", ", (useAnything?.Prefixes ?? new ReadOnlyCollection<Patch>(new List<Patch>()))
            .Where(p => p.owner != ourId).Select(p => $"{p.owner} {p.priority}").ToArray());
        Check($"On any colony building our Shift+E (the player's use) goes first (ours: {ourPlayerUse?.priority}; " +
              $"others there: {(others.Length > 0 ? others : "none")})",
            ourPlayerUse != null && ourPlayerUse.priority == 800 &&
            useAnything!.Prefixes.All(p => p.owner == ourId || p.priority <= ourPlayerUse!.priority));

        // Out of harm's way: god mode and no monsters around
        origin = player.transform.position;
        if (!player.InGodMode()) player.SetGodMode(true);
        // Monsters within 60 m of the starting spot are removed.
        Log.Event($"vc_selftest: god mode on, {DevHelpers.ClearMonsters(origin, 60f)} monsters removed");
        forward = player.transform.forward;

        // Destroyed Unity objects compare equal to null, so they are skipped. This count later
        // separates the founders from citizens who were already there.
        citizensBefore = Citizen.All.Count(c => c != null);
        idsBefore = new HashSet<string>(Citizen.All.Where(c => c != null).Select(c => c.Id));

        AI.CitizenAI walker = CitizenPrefab.Prefab != null ? CitizenPrefab.Prefab.GetComponent<AI.CitizenAI>() : null;
        Check("Settlers turn while walking", walker != null && walker.m_moveMinAngle >= 90f);
        Check("Hut chests stand without support", HutChestFloats());

        // A mushroom lying on the ground is a loose item, not a colony piece
        GameObject mushroom = DevHelpers.Spawn("Mushroom", origin + Vector3.up * 0.5f);
        Piece mushroomPiece = mushroom != null ? mushroom.GetComponent<Piece>() : null;
        Check($"A mushroom lying on the ground is a loose item, not a building's piece (spawned: {mushroom != null}, a Piece: {mushroomPiece != null}, " +
              $"placed as a piece: {mushroom?.GetComponent<ItemDrop>()?.IsPiece()})",
            mushroom != null && (mushroomPiece == null || PiecePlacer.IsLooseItem(mushroomPiece)));
        if (mushroom != null) Remove(mushroom);

        // Builder's job: the players' tools are in the game's item list
        IReadOnlyList<ToolInfo> tools = BuilderTools.Known;
        int axes = tools.Count(t => t.Kind == ToolKind.Axe), pickaxes = tools.Count(t => t.Kind == ToolKind.Pickaxe), hoes = tools.Count(t => t.Kind == ToolKind.Hoe);
        Check($"Builder tools known ({axes} axes, {pickaxes} pickaxes, {hoes} hoes)", axes > 0 && pickaxes > 0 && hoes > 0);
        Check("The hoe's level ground found (builders can flatten sites)", GroundShaper.Ready);
        yield break;
    }

    // --- Founding one colony, with a Builder's Hut on it from the start ---
    private IEnumerator FoundTheColony()
    {
        // The Town Hall in front of the player
        hall = DevHelpers.Place(BuildingTypes.TownHall.PrefabName, origin + forward * 8f, Quaternion.identity, player.GetPlayerID());
        Check("Town Hall placed", hall != null);
        // Every later step needs the hall, so the run is flagged as stopped and this coroutine
        // ends.
        if (hall == null) { _stopped = true; yield break; }
        DevHelpers.KeepNothing(hall);

        // This waits for the starting citizens to arrive before the colony id is read and its
        // members are counted.
        yield return new WaitForSeconds(9f);
        colony = hall.ColonyId;
        int mine = Citizen.All.Count(c => c != null && c.Record.ColonyId == colony);
        int founders = Citizen.All.Count(c => c != null) - citizensBefore;
        int starting = Cfg.StartingCitizens.Value;
        // With 3 starting citizens, 3 members and 3 new passes. 4 new would fail, which catches a
        // colony founded twice.
        Check($"Starting citizens arrived ({mine} members, {founders} new)", mine >= starting && founders <= starting);
        townHall = hall.GetComponent<TownHallModule>();
        Check("Colony founded once", townHall.Founded);
        Check("Roster lists the members", townHall.Roster.Entries.Count == mine);

        // A site on top of the hall shows red
        SiteVerdict overHall = DevHelpers.Judge(BuildingTypes.LumberjackHut, hall.transform.position, Quaternion.identity);
        // Judge's result is null-guarded, and the check needs a verdict that is red.
        Check($"A Lumberjack's Hut site on top of the Town Hall is red ({overHall?.Red})", overHall != null && overHall.Colour == SiteColour.Red);

        // A Builder's Hut beside the hall, placed by no player
        right = player.transform.right;
        // The Builder's Hut goes 10 m to the player's left of the hall spot.
        builderHut = DevHelpers.Place(BuildingTypes.BuilderHut.PrefabName, origin + forward * 8f - right * 10f, Quaternion.identity, 0);
        Check("Builder's Hut placed", builderHut != null);
        if (builderHut == null) { _stopped = true; yield break; }
        builderSite = builderHut.GetComponent<ConstructionModule>();
        yield return new WaitForSeconds(12);
        Check("Builder's Hut has a build order", builderSite != null && builderSite.Order != null && builderSite.Plan.Count > 0);
        // The hut must already have a worker in the Loaded state while only its plan exists.
        Check("Builder's Hut hires before its building stands",
            builderHut.GetComponent<WorkerModule>().FindWorker(out _, out _) == WorkerModule.WorkerState.Loaded);
        int builderPieces = builderSite.Plan.Count(p => p.IsValid);
        // FinishNow returns how many pieces it put up, and that must match every valid piece in
        // the plan.
        int builderBuilt = builderSite.FinishNow();
        Check($"Finish put up the Builder's Hut ({builderBuilt} of {builderPieces} pieces)", builderBuilt == builderPieces);
        builderSiteId = builderHut.Id;
    }
}
