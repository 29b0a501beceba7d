/*
 * Console command that finds the house hut nearest the player or a given X Z point and runs one
 * verb against it. The verbs can read the hut's facts and next-level needs, ask for a raise, empty
 * or stock a chest for the raise cost, or list its workers. Others remove nearby furniture and put
 * it back. Run refuses outside test worlds and handles 'trace' before any hut is looked up. It
 * then finds the hut through Near and dispatches on the verb; an unknown verb or an incomplete
 * 'take' ends at the usage line. Removed pieces are kept as prefab name plus pose in a static list
 * that 'putback' empties from its end, so it survives between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 1.7.1, test worlds. A house level changes what the head may build and what it costs, so the test needs the two things
    /// others can't be made to do: read its current level and what its room qualifies for, and ASK for the next level as
    /// the hut panel's button does — against THIS character's furniture and colony chest, which the panel reads on this
    /// client.
    ///
    /// Usage:
    ///   vc_houselevels look [x z]   run the hut's look now (bypassing its slow timer) and log works/level/area/room/
    ///                               table/comfort/ready
    ///   vc_houselevels show [x z]   log the next level's needs: met, how many of each, what's missing
    ///   vc_houselevels raise [x z]  run the request as the panel's button does
    /// </summary>
    internal sealed class HouseLevelsCommand : ConsoleCommand
    {
        /// <summary>
        /// Search radius in metres on the XZ plane for finding the hut; 'take' widens it by 5, to
        /// 15 m around the building.
        /// </summary>
        private const float HutReach = 10f;

        public override string Name => "vc_houselevels";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_houselevels look [X Z]' runs the nearest house hut's look now and logs " +
            "'vc_houselevels: look works= level= area= beds= chests= stations= table= comfort= ready='; " +
            "'vc_houselevels show [X Z]' logs its next level's needs, 'vc_houselevels: show level=N met=0|1 <need> ...'; " +
            "'vc_houselevels raise [X Z]' asks for the next level as the window's button does, logging " +
            "'vc_houselevels: raise asked level=N lock=L'; " +
            "'vc_houselevels empty [X Z]' takes what its open raise costs out of its chest (the player taking it " +
            "meanwhile), logging 'vc_houselevels: empty took=N'";

        /// <summary>
        /// Flagged as a cheat for Jotunn; Run still makes its own test-world check.
        /// </summary>
        public override bool IsCheat => true;

        /// <summary>
        /// Offered for completion only; Run also accepts 'report', 'workers', 'stock', 'atonce',
        /// 'take' and 'putback' when typed.
        /// </summary>
        public override List<string> CommandOptionList() =>  new List<string> { "look", "show", "raise", "empty" };

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name))
                return;
            // A null array becomes empty so the length checks hold; an empty verb matches no case
            // and reaches the usage line, but only once a hut was found.
            args ??=  Array.Empty<string>();
            var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // 'trace' needs no hut, so it runs before the lookup; no second word, or any word but
            // 'off', turns it on, e.g. 'trace OFF' turns it off.
            if (verb == "trace")
            { TraceOn = args.Length < 2 || args[1].ToLowerInvariant() != "off"; BuildCommand.Print("vc_houselevels: trace " + (TraceOn ? "on" : "off")); return; }
            // Coordinates are read from the two words after the verb, or after the prefab and count
            // for 'take'; Near prints its own reason and returns null when no hut is in reach, and
            // every later verb, 'putback' included, needs one.
            var site = Near(args, verb == "take" ? 3 : 1);
            if (site == null)
                return;
            var building = site.GetComponent<ColonyBuilding>();

            switch (verb)
            {
                case "look":
                {
                    // The forced look runs first and its return is logged as 'works'; the facts
                    // are read after it.
                    int area = site.LookAtHouse(true);
                    var facts = site.HouseFactsNow(out bool ready);
                    BuildCommand.Print(
                        $"vc_houselevels: look works={area} level={building.Level} worklevel={building.WorkLevel} area={facts.Area} "
                        + $"beds={facts.Beds} chests={facts.Chests} stations={Join(facts.Stations)} table={(facts.Table ? 1 : 0)} comfort={facts.Comfort} "
                        + $"ready={(ready ? 1 : 0)}");
                    return;
                }
                case "show":
                {
                    var facts = site.HouseFactsNow(out bool ready);
                    // Needs are always for the level after the current one, e.g. a level 2 house
                    // shows level 3.
                    int next = building.Level + 1;
                    var needs = HouseLevels.Needs(building.TypeId, next, facts);
                    // Each need prints as kind=have/want, with '!' when unmet and missing names in
                    // brackets, e.g. 'beds=1/2!(bed)'; no needs at all prints 'none'.
                    var parts = needs.Count == 0 ? "none" : string.Join(" ", needs.Select(n =>
                        $"{n.Kind.ToString().ToLowerInvariant()}={n.Have}/{n.Want}{(n.Met ? "" : "!")}"
                        + (n.Missing is { Length: >0 } ? "(" + Join(n.Missing) + ")" : "")));
                    BuildCommand.Print($"vc_houselevels: show level={next} met={(HouseLevels.Meets(building.TypeId, next, facts) ? 1 : 0)} " +
                        $"ready={(ready ? 1 : 0)} {parts}");
                    return;
                }
                case "raise":
                    // Read the lock before asking, so the log says whether the request had anything to raise it with.
                    var lockReason = site.RaiseCheck(false);
                    site.RequestRaise();
                    BuildCommand.Print($"vc_houselevels: raise asked level={building.Level + 1} lock={lockReason}");
                    return;

                case "empty":
                {
                    // The player taking what the raise costs between request and progress. Through the storage
                    // itself (TakeAll), the way a player taking it through its panel is.
                    var order = site.Order;
                    var storage = building.Storage;
                    int took = 0;
                    // Nothing is taken unless there is an open order and a storage whose claim is
                    // allowed; otherwise took stays 0.
                    if (order != null && storage != null && storage.Claim() == StorageModule.Access.Ready)
                    {
                        var held = storage.Contents();
                        var given = new Dictionary<string, int>();
                        // Per cost item takes the smaller of what is held and what the raise
                        // costs, e.g. 8 wood held against 5 wanted gives 5; items absent or at
                        // zero are left out.
                        foreach (var pair in site.RaiseCost(order.TargetLevel))
                            if (held.TryGetValue(pair.Key, out int have) && have > 0)
                                given[pair.Key] = Math.Min(have, pair.Value);
                        // took is counted only when TakeAll reports success, so a failed take logs
                        // 0.
                        if (storage.TakeAll(given))
                            took = given.Values.Sum();
                    }
                    BuildCommand.Print($"vc_houselevels: empty took={took}");
                    return;
                }
                case "report":
                    // What the head's report sends after a raise: for the open order's level, or the next one.
                    int reportFor = site.Order != null ? site.Order.TargetLevel : building.Level + 1;
                    site.RequestRaiseDone(reportFor);
                    BuildCommand.Print($"vc_houselevels: report level={reportFor}");
                    return;
                case "workers":
                {
                    // Diagnostic, same hut as the rest: who is working it, whether they are held waiting, whether they
                    // are on watch, and how far each is from the nearest door. Read-only.
                    var workers = building.GetComponent<WorkerModule>();
                    var lines = new List<string>();
                    // Citizens are matched on their record's workplace id and sorted by id
                    // ordinally, so the line order is stable between runs.
                    foreach (var c in Citizens.Citizen.All.Where(c => c != null && c.Record.Workplace == building.Id).OrderBy(c => c.Id, StringComparer.Ordinal))
                    {
                        // Nearest door distance on the XZ plane, or -1 when the hut has no house
                        // or no doors.
                        float door = site.House != null && site.House.Doors.Count > 0
                            ? site.House.Doors.Min(d => Utils.DistanceXZ(c.transform.position, new Vector3(d.X, d.Y, d.Z))) : -1f;
                        // Only a citizen whose current job is a GuardJob can be on watch; any
                        // other job or no CitizenAI counts as 0.
                        var guard = c.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
                        bool onWatch = guard?.OnWatchForTest == true;
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} waits={1} watch={2} door={3:0.0} status='{4}'",
                            c.CitizenName, workers != null && workers.Waits(c.Id) ? 1 : 0, onWatch ? 1 : 0, door, Localization.instance.Localize(c.Status ?? "")));
                    }
                    BuildCommand.Print($"vc_houselevels: workers n={lines.Count} worklevel={building.WorkLevel} level={building.Level}; {string.Join("; ", lines.ToArray())}");
                    return;
                }
                case "stock":
                {
                    // Puts what the site still needs into the nearest other chest of the hut's colony, the way a player
                    // carrying it there does, so the raise can go.
                    int stockFor = site.Order != null && site.IsUpgrading
                        ? site.Order.TargetLevel : building.Level + 1;
                    // The target is the nearest valid construction of the same colony, other than
                    // this hut, that has a Container.
                    var chest = UnityEngine.Object.FindObjectsByType<ConstructionModule>(FindObjectsSortMode.None)
                        .Where(o => o != null && o != site && o.IsValid && o.Building != null && o.Building.ColonyId == building.ColonyId && o.GetComponent<Container>() != null)
                        .OrderBy(o => Utils.DistanceXZ(o.transform.position, building.transform.position)).FirstOrDefault();
                    var contentsOf = chest != null ? chest.GetComponent<Container>().GetInventory() : null;   // the raw inventory
                    var put = new List<string>();
                    if (contentsOf != null)
                    {
                        foreach (var pair in site.RaiseCost(stockFor))
                        {
                            var prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                            int count = 0;
                            while (prefab != null && count < pair.Value && contentsOf.AddItem(prefab, 1)) count++;
                            put.Add($"{pair.Key} {count}/{pair.Value}");
                        }
                    }
                    // 'none' is logged when no chest of the colony was found, and then nothing was
                    // put.
                    BuildCommand.Print($"vc_houselevels: stock level={stockFor} into={(chest != null ? chest.Building.TypeId : "none")} {string.Join(", ", put.ToArray())}");
                    return;
                }
                case "atonce":
                    // What the head's panel button asks, with his player as the asker.
                    site.RaiseAtOnceForTest(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
                    BuildCommand.Print($"vc_houselevels: atonce asked level={building.Level + 1}");
                    return;

                case "take":
                    // Needs a prefab name and a count; without a parsable count the case breaks
                    // out to the usage line.
                    if (args.Length > 2 && int.TryParse(args[2], out int howMany))
                    {
                        var prefab = args[1];
                        var at = building.transform.position;
                        // Matches pieces by prefab name within 15 m of the building, farthest
                        // first, and Take caps the result at the asked count.
                        var taken = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                            .Where(pc => pc != null && Utils.GetPrefabName(pc.gameObject) == prefab && Utils.DistanceXZ(pc.transform.position, at) <= HutReach + 5f)
                            .OrderByDescending(pc => Utils.DistanceXZ(pc.transform.position, at)).Take(howMany).ToList();
                        // Each pose is recorded before removal so putback can rebuild the piece;
                        // pieces with WearNTear are removed through it, others are destroyed
                        // through the net scene.
                        foreach (var pc in taken)
                        { s_taken.Add(new KeyValuePair<string, Pose>(prefab, new Pose(pc.transform.position, pc.transform.rotation))); var w = pc.GetComponent<WearNTear>(); if (w != null) w.Remove(false); else ZNetScene.instance.Destroy(pc.gameObject); }
                        BuildCommand.Print($"vc_houselevels: take {prefab} took={taken.Count} kept={s_taken.Count}");
                        return;
                    }
                    break;
                case "putback":
                {
                    // Puts back the asked number capped at how many are kept, or all when none is
                    // given, e.g. 5 asked with 3 kept puts back 3.
                    int put = 0, asked = args.Length > 1 && int.TryParse(args[1], out var n) ? Math.Min(n, s_taken.Count) : s_taken.Count;
                    for (int i = 0; i < asked; i++)
                    {
                        // Takes from the end, so the last piece taken comes back first.
                        var item = s_taken[s_taken.Count - 1]; s_taken.RemoveAt(s_taken.Count - 1);
                        var prefab = ZNetScene.instance.GetPrefab(item.Key);
                        // An unknown prefab is dropped from the list without being counted as put.
                        if (prefab == null) continue;
                        var go = UnityEngine.Object.Instantiate(prefab, item.Value.position, item.Value.rotation);
                        // Sets the local player as the new object's creator when the player, its
                        // ZNetView and ZDO all exist.
                        if (Player.m_localPlayer != null) go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
                        put++;
                    }
                    BuildCommand.Print($"vc_houselevels: putback put={put} kept={s_taken.Count}");
                    return;
                }
            }
            BuildCommand.Print("vc_houselevels: 'look', 'show', 'raise', 'empty', 'atonce' [X Z], 'take <prefab> <n>' [X Z] or 'putback [n]'");
        }

        /// <summary>
        /// Static and set only by the 'trace' verb, so it stays as set across runs.
        /// </summary>
        internal static bool TraceOn;
        /// <summary>
        /// Shared by every run and every hut; 'take' appends to it and 'putback' removes from its
        /// end.
        /// </summary>
        private static readonly List<KeyValuePair<string, Pose>> s_taken = new List<KeyValuePair<string, Pose>>();

        /// <summary>
        /// '-' stands in for a null or empty list so the log field is never blank.
        /// </summary>
        private static string Join(string[] items) => items == null || items.Length == 0 ? "-" : string.Join(",", items);

        /// <summary>
        /// Uses args[at] and args[at+1] as X and Z only when both parse, else the local player's
        /// position. It picks the closest valid house hut within HutReach on the XZ plane: huts at
        /// 4 m and 9 m give the 4 m one, and a lone hut at 11 m gives none.
        /// </summary>
        private static ConstructionModule Near(string[] args, int at)
        {
            Vector3 point;
            if (args.Length >= at + 2 && Number(args[at], out float x) && Number(args[at + 1], out float z))
                point = new Vector3(x, 0f, z);
            else if (Player.m_localPlayer != null)
                point = Player.m_localPlayer.transform.position;
            else
            { BuildCommand.Print("vc_houselevels: no player and no X Z"); return null; }

            var site = ConstructionModule.All
                .Where(s => s != null && s.IsValid && s.IsHouse && Utils.DistanceXZ(s.transform.position, point) <= HutReach)
                .OrderBy(s => Utils.DistanceXZ(s.transform.position, point)).FirstOrDefault();
            if (site == null)
                BuildCommand.Print(string.Format(CultureInfo.InvariantCulture, "vc_houselevels: no house hut near ({0:0.#}, {1:0.#})", point.x, point.z));
            return site;
        }

        /// <summary>
        /// Invariant culture, so '12.5' parses the same on every system locale and '12,5' fails.
        /// </summary>
        private static bool Number(string word, out float value) =>
            float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
