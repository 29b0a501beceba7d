namespace VikingColonies.DevTools;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using static VikingColonies.DevTools.DevHelpers;

/// <summary>
/// A build test. The player's camp and one hut of each of the other kinds go up side by
/// side in the player's zone and are taken to level 5, each level timed in game time and
/// in real time.
///
/// `vc_buildrun stop` ends it between checks; the things already built are kept.
/// </summary>
internal static class BuildRun
{
    /// <summary>
    /// How long a level may take, in game seconds (40 game minutes), before it is given up.
    /// </summary>
    private const double LevelTimeout = 2400d;

    private const float Spacing = 26f;

    private const int PerRow = 6;

    private const float LayoutMiddle = 24f;

    /// <summary>
    /// How far from the middle of the zone no other colony or builder's piece may stand.
    /// </summary>
    private const float OwnGround = 150f;

    /// <summary>
    /// Whether a run is going on, and whether to give it up (`stop`).
    /// </summary>
    public static bool Running, Stop;

    // The middle of the run's zone, where `vc_buildrun clear` looks.
    private static Vector3? s_lastMiddle;

    private const float ClearRadius = 120f;

    /// <summary>
    /// Wipes the last run's colony out of its zone, so `vc_buildrun` can go ahead again. Nothing
    /// is done while a run is in progress.
    /// </summary>
    public static string Clear()
    {
        // Clearing while a run is going would remove buildings that its Tick still holds.
        if (Running)
            return "still running ('vc_buildrun stop' first)";

        if (s_lastMiddle == null)
            return "no run's colony to clear";

        Vector3 middle = (Vector3) s_lastMiddle;
        // This is cleared before the wipe, so a second `clear` does nothing.
        s_lastMiddle = null;

        return $"cleared the run's colony at ({middle.x:0}, {middle.z:0}): "
             + WipeColonies(middle, ClearRadius);
    }

    /// <summary>
    /// The game's own clock, or `Time.time` when there is no `ZNet.instance`.
    /// </summary>
    private static double GameNow { get => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }

    /// <summary>
    /// The coroutine. <paramref name="names"/> are the words of the huts to build (see `All`).
    /// </summary>
    public static IEnumerator Run(Player player, List<string> names)
    {
        Running = true;
        Stop = false;
        Log.Event("vc_buildrun: starting (" + string.Join(", ", names) + ")");

        if (!player.InGodMode())
            player.SetGodMode(true);

        // The player's facing decides which way the camp is laid out.
        Vector3 forward = player.transform.forward;
        Vector3 right = player.transform.right;
        forward.y = right.y = 0f;
        forward.Normalize();
        right.Normalize();

        Vector3 middle = ZoneSystem.GetZonePos(ZoneSystem.GetZone(player.transform.position));
        middle.y = ZoneSystem.instance.GetGroundHeight(middle) + 0.5f;

        // Try the teleport until it is taken, then wait for it to land.
        int tries = 0;
        // TeleportTo can refuse, for example while a teleport is still going on. The call is
        // retried every real half second, up to 20 times.
        while (!player.TeleportTo(middle, player.transform.rotation, false) && tries < 20)
        {
            // Real-time waits are used because they keep running even when game time is slowed or
            // paused.
            yield return new WaitForSecondsRealtime(0.5f);
            tries++;
        }

        float waited = 0f;
        while (player.IsTeleporting() && waited < 30f)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            waited += 0.5f;
        }

        // This waits one more real second so the position has settled before the 2 m check below.
        yield return new WaitForSecondsRealtime(1f);

        if (Utils.DistanceXZ(player.transform.position, middle) > 2f)
        {
            Log.Event($"vc_buildrun: FAIL the player didn't get to the middle of their zone at ({middle.x:0}, {middle.z:0}) "
                    + $"(standing at ({player.transform.position.x:0}, {player.transform.position.z:0}))");
            Log.Event("vc_buildrun: 0 of 0 reached level 5, 0 gave up");
            Running = false;
            yield break;
        }

        // The layout origin sits LayoutMiddle behind the zone middle. The hall goes 4 m in front
        // of it and the rows further forward, so the player stands among the huts.
        Vector3 origin = middle - forward * LayoutMiddle;
        origin.y = player.transform.position.y;
        Log.Event($"vc_buildrun: the player stands in the middle of their zone at ({middle.x:0}, {middle.z:0}); the camp goes up {LayoutMiddle:0} m behind them");

        // The run's huts need ground of their own: any other colony or builder's piece
        // nearby ends it before anything is built.
        string others = OthersNear(middle, OwnGround);
        if (others.Length > 0)
        {
            Log.Event($"vc_buildrun: FAIL the ground isn't the run's own: {others} within {OwnGround:0} m of ({middle.x:0}, {middle.z:0}); "
                    + "clear them (vc_world wipe) or start somewhere else");
            Log.Event("vc_buildrun: 0 of 0 reached level 5, 0 gave up");
            Running = false;
            yield break;
        }

        // The middle is only remembered once the ground check has passed, so `clear` never wipes a
        // zone the run didn't build in.
        s_lastMiddle = middle;

        Quaternion facing = Quaternion.LookRotation(forward);
        long me = player.GetPlayerID();

        int startingWas = ColonyConfig.StartingCitizens.Value;
        // StartingCitizens is raised to 10 only while the hall is founded, so the colony starts
        // with builders. It is put back right after founding and again in finally, so a stopped or
        // failed run keeps the player's setting.
        SetUnsaved(ColonyConfig.StartingCitizens, 10);

        List<Subject> subjects = new();
        try
        {
            // The Town Hall is the colony: founded first.
            ColonyBuilding? hall = Place(BuildingTypes.TownHall.PrefabName, origin + forward * 4f, facing, me, 0f);
            TownHallModule? townHall = hall != null ? hall.GetComponent<TownHallModule>() : null;
            waited = 0f;
            while (townHall != null && !townHall.Founded && waited < 30f)
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }

            if (hall == null || townHall == null || !townHall.Founded)
            {
                Log.Event("vc_buildrun: FAIL no Town Hall founded");
                // Leaving here still runs finally, but the summary lines after the try block are
                // never logged.
                yield break;
            }

            // This restores the setting as soon as the hall has been founded, because later huts
            // must not see the raised value.
            SetUnsaved(ColonyConfig.StartingCitizens, startingWas);

            hall.SetLevel(5);

            // The tools and stone the builders work with go into the hall's chest.
            Inventory? hallChest = hall.GetComponent<Container>().GetInventory();
            Dictionary<string, int> staples = new()
            {
                ["Hoe"]         = 1,
                ["PickaxeIron"] = 1,
                ["AxeIron"]     = 1,
                ["Stone"]       = 200,
            };

            foreach (KeyValuePair<string, int> staple in staples)
                Give(hallChest, staple.Key, staple.Value);

            // Two Builder's Huts, one on each side of the hall, finished at once to level 5.
            for (tries = 0; tries < 2; tries++)
            {
                ColonyBuilding? hut = Place(
                    BuildingTypes.BuilderHut.PrefabName,
                    origin + forward * 4f + right * (tries == 0 ? -Spacing : Spacing),
                    facing, me, 0f);

                // The builder's huts are taken to level 5 before any other hut is placed, so
                // builders are there to work from when the timed levels begin.
                yield return AtOnceToLevel(hut, 5);
            }

            // Every kind asked for, laid out in rows in front of the hall.
            int shown = names.Count(x => x != "camp");
            int at = 0;
            foreach (string name in names)
            {
                if (name == "camp")
                {
                    subjects.Add(new Subject
                    {
                        Name     = "camp",
                        Building = hall,
                        Site     = hall.GetComponent<ConstructionModule>(),
                    });

                    continue;
                }

                BuildingType? type = TypeByWord(name);
                if (type == null || type == BuildingTypes.TownHall)
                {
                    Log.Event($"vc_buildrun: no such hut '{name}'");
                    continue;
                }

                int row = at / PerRow;
                // Huts are centred row by row, and the last row centres on its own count. With 8
                // kinds and 6 per row, row 0 has offsets -2.5 to 2.5 times Spacing, and row 1
                // holds 2 huts at -0.5 and 0.5 times Spacing.
                int inRow = Mathf.Min(PerRow, shown - row * PerRow);
                // Rows start 44 m in front of the origin, which is 40 m past the hall at forward
                // 4, and then step back by Spacing.
                Vector3 position = origin + forward * (44f + row * Spacing)
                                 + right * ((at % PerRow - (inRow - 1) / 2f) * Spacing);
                at++;

                ColonyBuilding? building = Place(type.PrefabName, position, facing, me,
                    SiteSurvey.StartRaise(type));
                if (building == null)
                    continue;

                // Only the Builder's Huts hire on their own.
                if (type.Id != "builder_hut")
                    building.GetComponent<WorkerModule>()?.RequestSetAutoHire(false);

                subjects.Add(new Subject
                {
                    Name     = name,
                    Building = building,
                    Site     = building.GetComponent<ConstructionModule>(),
                });
            }

            // This gives the placed huts time to set up their construction sites before any level
            // is ordered.
            yield return new WaitForSeconds(3f);

            for (int i = 0; i < subjects.Count; i++)
                Begin(subjects[i], 1);

            Subject? camp = subjects.FirstOrDefault(s => s.Name == "camp");
            // The camp is only started if it has no order yet.
            if (camp?.Site != null && camp.Site.Order == null)
                camp.Site.RequestStartCamp();

            // Stop is only checked between 2-second checks, and huts already built are kept.
            while (!Stop && subjects.Any(s => !s.Done && !s.Failed))
            {
                yield return new WaitForSeconds(2f);

                // A failed one is left as it was when it gave up.
                foreach (Subject subject in subjects.Where(s => !s.Done && !s.Failed))
                    Tick(subject, hallChest);
            }
        }
        finally
        {
            SetUnsaved(ColonyConfig.StartingCitizens, startingWas);
            Running = false;
        }

        Log.Event("vc_buildrun: done. Level times (game minutes, real seconds at this speed):");
        foreach (Subject subject in subjects)
            foreach (string row in subject.Rows)
                Log.Event("vc_buildrun: " + row);

        Log.Event($"vc_buildrun: {subjects.Count(s => s.Done)} of {subjects.Count} reached level 5, {subjects.Count(s => s.Failed)} gave up");
    }

    /// <summary>
    /// Starts timing a subject's level.
    /// </summary>
    private static void Begin(Subject subject, int level)
    {
        subject.Level      = level;
        subject.StartedGame = GameNow;
        subject.StartedReal = Time.realtimeSinceStartup;
        subject.Supplied   = false;
        subject.LastNeeds = subject.LastBlocked = subject.LastState = "";
        Log.Event($"vc_buildrun: {subject.Name} level {level} ordered");
    }

    /// <summary>
    /// One check of a subject: supplies its level once, says how far it has got and what
    /// it waits on, gives it up after the level's timeout, and orders the next level once
    /// this one stands.
    /// </summary>
    private static void Tick(Subject subject, Inventory? hallChest)
    {
        ConstructionModule? site = subject.Site;
        if (site == null || !site.IsValid)
        {
            subject.Failed = true;
            subject.Rows.Add($"{subject.Name}: gone");
            return;
        }

        BuildOrderRecord? order = site.Order;
        int level = subject.Name == "camp" ? site.CampLevel : subject.Building.Level;
        // A level counts as under way only while the current order targets the level being timed.
        // An order for another level falls through to the finish and re-ask checks below.
        bool building = order != null && order.State != BuildState.Done && order.TargetLevel == subject.Level;

        // What a level needs is given once, plus 10%: into the hut's own chest (the hall's
        // for the camp), and what doesn't fit there into the hall's.
        bool suppliedNow = building && !subject.Supplied;
        if (suppliedNow)
        {
            Dictionary<string, int> needs = site.RemainingNeeds();
            Inventory? store = subject.Name == "camp" ? hallChest : subject.Building.GetComponent<Container>()?.GetInventory();
            foreach (KeyValuePair<string, int> need in needs)
            {
                // The 10% is rounded up. For example, 25 needed gives 25 + 3 = 28, and 1 needed
                // gives 2.
                int wanted = need.Value + Mathf.CeilToInt(need.Value * 0.1f);
                int left   = Give(store, need.Key, wanted);

                // Whatever doesn't fit in the hut's chest goes to the hall's chest. For the camp,
                // store and hallChest are the same chest, so this is only a second try.
                if (left > 0)
                    left = Give(hallChest, need.Key, left);

                if (left > 0)
                    Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: no room for {left} {need.Key}");
            }

            subject.Supplied = true;
            Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: {order!.Total} pieces, "
                    + $"needs {string.Join(", ", needs.Select(x => $"{x.Value} {x.Key}"))}");
        }

        if (building)
        {
            // The camp's clock starts again while its level is not yet claimed by anyone.
            if (subject.Name == "camp" && order!.State == BuildState.Waiting
                && !order.HasLiveClaim(ConstructionModule.Now()))
            {
                subject.StartedGame = GameNow;
                subject.StartedReal = Time.realtimeSinceStartup;
            }

            string state = order!.State.ToString();
            if (state != subject.LastState)
                Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: {state} "
                        + $"({order.DoneCount} of {order.Total} up)");

            // Says, once per change, what a level waits for and where that is, and what it
            // is blocked on.
            if (order.Needs != subject.LastNeeds && order.Needs.Length > 0)
                Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: waits for {Localization.instance.Localize(order.Needs)} "
                        + $"({WhereIs(order.Needs, subject.Building.ColonyId)})");

            if (order.Blocked != subject.LastBlocked && order.Blocked.Length > 0)
                Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: blocked: {Localization.instance.Localize(order.Blocked)}");

            subject.LastState   = state;
            subject.LastNeeds   = order.Needs;
            subject.LastBlocked = order.Blocked;

            // The timeout is measured in game time from StartedGame, which Begin sets and the
            // camp's unclaimed reset moves forward.
            if (GameNow - subject.StartedGame > LevelTimeout)
            {
                subject.Failed = true;
                // Builders outside the active area are counted because the game doesn't simulate
                // them there, which can explain the stall.
                int away = Citizens.Citizen.All.Count(c => c != null
                    && c.ColonyId == subject.Building.ColonyId
                    && c.Record.Job == "builder"
                    && ZNetScene.instance.OutsideActiveArea(c.transform.position));

                string row = $"{subject.Name} level {subject.Level}: GAVE UP after {LevelTimeout / 60:0} game minutes: {order.State}, "
                    + $"{order.DoneCount} of {order.Total} up, {order.SkippedCount} skipped, "
                    + $"needs '{order.Needs}', blocked '{order.Blocked}', {away} builders outside the land the game runs";
                subject.Rows.Add(row);
                Log.Event("vc_buildrun: " + row);
            }

            return;
        }

        // The camp's next level may begin as soon as this one stands: that counts as this
        // level done, with its pieces counted with the next one.
        bool countsAsRequested = subject.Name == "camp" && order != null
            && order.State != BuildState.Done && order.TargetLevel > subject.Level;
        // A plain hut level is finished once the building's level has reached the target and no
        // order is left open.
        if (level >= subject.Level && (order == null || order.State == BuildState.Done || countsAsRequested))
        {
            int total = 0, standing = 0;
            List<string> missing = countsAsRequested ? new List<string>() : site.StandReport(out total, out standing);

            string row = $"{subject.Name} level {subject.Level}: {(GameNow - subject.StartedGame) / 60:0.0} game min, "
                + $"{Time.realtimeSinceStartup - subject.StartedReal:0} s; "
                + (countsAsRequested
                    ? "its next level began at once (its pieces are counted with that one)"
                    : $"{standing} of {total} pieces stand, {order?.SkippedCount ?? 0} skipped");

            subject.Rows.Add(row);
            Log.Event("vc_buildrun: " + row);

            // Only lines starting with "missing" are logged, at most 6 per level.
            foreach (string gap in missing.Where(l => l.StartsWith("missing")).Take(6))
                Log.Event($"vc_buildrun: {subject.Name} level {subject.Level}: {gap}");

            if (subject.Level >= 5)
            {
                subject.Done = true;
                return;
            }

            Begin(subject, subject.Level + 1);

            // LastAsk starts the 60-second re-ask wait from this request.
            subject.LastAsk = GameNow;

            // The camp's next level is left to its own build order and gets no RequestUpgrade.
            if (subject.Name != "camp")
                site.RequestUpgrade();

            return;
        }

        // A hut whose upgrade request didn't take is asked again every 60 game seconds.
        if (subject.Name != "camp" && (order == null || order.State == BuildState.Done)
            && level < subject.Level && GameNow - subject.LastAsk > 60f)
        {
            subject.LastAsk = GameNow;
            site.RequestUpgrade();
        }

        // A hut whose level never gets under way is given up after the level's timeout.
        if (subject.Name != "camp" && GameNow - subject.StartedGame > LevelTimeout)
        {
            subject.Failed = true;
            string row = $"{subject.Name} level {subject.Level}: GAVE UP after {LevelTimeout / 60:0} game minutes: the upgrade never began";
            subject.Rows.Add(row);
            Log.Event("vc_buildrun: " + row);
        }
    }

    /// <summary>
    /// Where the needed items are: the colony's stores holding them, and the settlers
    /// carrying them.
    /// </summary>
    private static string WhereIs(string needs, string colonyId)
    {
        List<string> parts = new();

        foreach (string need in needs.Split(','))
        {
            string[] item = need.Trim().Split(' ');
            if (item.Length < 2)
                continue;

            // Each part of order.Needs is taken as an amount and then a token. The last word is
            // matched against the items' shared names.
            string token = item[item.Length - 1];
            GameObject? prefab = ObjectDB.instance != null
                ? ObjectDB.instance.m_items.FirstOrDefault(i => i != null
                    && i.GetComponent<ItemDrop>() != null
                    && i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == token)
                : null;

            if (prefab == null)
                continue;

            string name = prefab.name;
            List<string> places = new();
            foreach (StorageModule store in Construction.BuilderTools.ColonyStores(colonyId, null, Vector3.zero, null))
            {
                int amount = store.Contents().TryGetValue(name, out int held) ? held : 0;
                if (amount > 0)
                    places.Add($"{store.GetComponent<ColonyBuilding>()?.TypeId ?? "chest"} {amount} ({store.Spare(name, false, false)} spare)");
            }

            foreach (Citizens.Citizen citizen in Citizens.Citizen.All.Where(c => c != null && c.ColonyId == colonyId && c.Carry.Count(name) > 0))
                places.Add($"{citizen.CitizenName} carries {citizen.Carry.Count(name)}");

            parts.Add($"{name}: {(places.Count > 0 ? string.Join(", ", places) : "none anywhere")}");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// The colony spots and builder's pieces within the radius; empty if there are none.
    /// </summary>
    private static string OthersNear(Vector3 centre, float radius)
    {
        List<Vector3> colonies = FindFlatCommand.ColonySpotsInWorld().Where(s => Utils.DistanceXZ(s, centre) <= radius).ToList();
        List<Piece> pieces = new();

        Piece.GetAllPiecesInRadius(centre, radius, pieces);
        int builders = pieces.Count(p => p != null
            && (PiecePlacer.SiteOf(p.gameObject).Length > 0 || BuildCommand.IsCostChestPiece(p)));

        if (colonies.Count + builders == 0)
            return "";

        string near = colonies.Count > 0
            ? $" (the nearest {colonies.Min(s => Utils.DistanceXZ(s, centre)):0} m off)"
            : "";

        return $"{colonies.Count} colony buildings and settlers, {builders} builder's pieces{near}";
    }

    /// <summary>
    /// Puts up to the named amount of an item into an inventory; says how much didn't fit.
    /// </summary>
    private static int Give(Inventory? inventory, string item, int amount)
    {
        GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        // With no inventory or no such item, nothing is given, and the whole amount is reported as
        // left over.
        if (inventory == null || prefab == null)
            return amount;

        int given = 0;
        // Items go in one at a time until the inventory refuses one, so a partial fit is counted
        // exactly.
        while (given < amount && inventory.AddItem(prefab, 1))
            given++;

        return amount - given;
    }

    /// <summary>
    /// Finishes a hut at once and upgrades it straight to the level, then mends it.
    /// </summary>
    internal static IEnumerator AtOnceToLevel(ColonyBuilding? hut, int level)
    {
        ConstructionModule? site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
        if (site == null)
            yield break;

        float waited = 0f;
        while (site.Order == null && waited < 15f)
        {
            yield return new WaitForSeconds(0.5f);
            waited += 0.5f;
        }

        site.FinishNow();

        // This waits up to 60 seconds for FinishNow to show as built, and goes on either way.
        for (waited = 0f; !site.IsBuilt && waited < 60f; waited += 0.5f)
            yield return new WaitForSeconds(0.5f);

        while (hut.Level < level)
        {
            int was = hut.Level;
            site.RequestUpgradeNow();

            // Each upgrade gets up to 60 seconds. If the level doesn't move, the loop stops below
            // rather than asking again for ever.
            for (waited = 0f; hut.Level == was && waited < 60f; waited += 0.5f)
                yield return new WaitForSeconds(0.5f);

            if (hut.Level == was)
                break;
        }

        // MendNow runs after a short pause so it sees the pieces as they stand after the upgrades.
        yield return new WaitForSeconds(2f);
        int mended = site.MendNow();
        Log.Event($"vc_buildrun: a Builder's Hut at level {hut.Level} to work from ({mended} pieces put back)");
    }

    /// <summary>
    /// Words for `vc_buildrun`: the huts' words and "camp".
    /// </summary>
    public static readonly string[] All =
    {
        "lumberjack", "forager", "farm", "longhouse", "watchtower", "builder", "storehouse", "camp",
    };

    /// <summary>
    /// One build in the run, and its rows: one hut, or the player's camp.
    /// </summary>
    private sealed class Subject
    {
        public string           Name     = "";
        public ColonyBuilding?  Building;
        public ConstructionModule? Site;
        public int              Level;
        public double           StartedGame;
        public double           LastAsk;
        public float            StartedReal;
        public readonly List<string> Rows = new();
        public bool             Supplied;
        public bool             Done;
        public bool             Failed;
        public string           LastNeeds   = "";
        public string           LastBlocked = "";
        public string           LastState   = "";
    }
}
