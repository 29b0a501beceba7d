using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // The vc_report console command: every colony, every building, every settler, written to a text file. The data gathering lives here, and the rendering in Core (ColonyReport).
    internal static class DevReport
    {
        /// <summary>
        /// Also used as a prefix to tell states read elsewhere from real ones when counting.
        /// </summary>
        private const string NotHere = "not run by this game now";

        public static string FilePath => Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies-report.txt");

        // Write the report file and say where it is.
        public static string Write()
        {
            // The file is always written without details, so recent states and troubles never
            // reach it.
            File.WriteAllText(FilePath, Text(false, out string summary));
            return "vc_report: " + summary + " -> " + FilePath;
        }

        // The whole report: each colony with its buildings and settlers, and the settlers of no colony. The summary is for the game's log.
        public static string Text(bool details, out string summary)
        {
            var colonies = new Dictionary<string, ReportColony>();
            // Town halls are filed first under their full colony id, so buildings and settlers of
            // that colony join the hall's entry.
            foreach (var hall in ColonyBuilding.TownHalls()) colonies[hall.ColonyId] = new ReportColony { Id = Short(hall.ColonyId), Hall = hall.transform.position.V() };
            int buildingCount = 0, settlerCount = 0;
            foreach (var building in ColonyBuilding.All.Where(b => b != null && b.IsValid))
                { Bucket(colonies, building.ColonyId).Buildings.Add(Building(building)); buildingCount++; }
            var homeless = new List<ReportSettler>();
            foreach (var citizen in Citizen.All.Where(c => c != null))
            {
                var settler = Settler(citizen, details);
                // Settlers with no colony id go to their own list, not to the "(none)" bucket.
                if (string.IsNullOrEmpty(citizen.ColonyId)) homeless.Add(settler); else Bucket(colonies, citizen.ColonyId).Settlers.Add(settler);
                settlerCount++;
            }
            // Counts only settlers whose states were read in this game; those with the placeholder
            // line are left out.
            int withStates = colonies.Values.SelectMany(c => c.Settlers).Concat(homeless).Count(s => s.Troubles != null && s.Recent != null && s.Recent.Count > 0 && !s.Recent[0].StartsWith(NotHere));
            summary = $"{colonies.Count} colonies, {buildingCount} buildings, {settlerCount} settlers" + (details ? $", {withStates} with recent states" : "");
            return ColonyReport.Format(Header(), colonies.Values.ToList(), homeless);
        }

        // The report's colony for an id, made when no town hall has one yet (an empty id is the bucket of no colony).
        private static ReportColony Bucket(Dictionary<string, ReportColony> colonies, string colonyId)
        {
            // A null id and an empty id share the same bucket.
            var key = colonyId ?? "";
            if (!colonies.TryGetValue(key, out var colony))
                colonies[key] = colony = new ReportColony { Id = key.Length == 0 ? "(none)" : Short(key) + " (no Town Hall)" };
            return colony;
        }

        // A building where it stands: its door, the chest and what is in it, and for one under construction its order.
        private static ReportBuilding Building(ColonyBuilding b)
        {
            var site = b.GetComponent<ConstructionModule>();
            var door = DevHelpers.DoorOf(site);
            return new ReportBuilding
            {
                Type = b.TypeId,
                Id = Short(b.Id),
                Level = b.Level,
                Position = b.transform.position.V(),
                Turn = b.transform.eulerAngles.y,
                Door = door != null ? door.transform.position.V() : (Vec3?)null,
                Order = site != null ? OrderLine(site) : "",
                Chest = b.Storage != null ? b.Storage.Contents() : null,
                ChestSize = b.Storage != null ? b.Storage.SizeText : ""
            };
        }

        // A building site's order in one line: what it wants, who is on it, what it needs, what holds the rest up.
        private static string OrderLine(ConstructionModule site)
        {
            var order = site.Order;
            if (order == null) return "";
            var line = $"{order.Kind} to level {order.TargetLevel}, {order.State}, {order.DoneCount} of {order.Total} pieces, {order.TakeAwayLeft} old left, {order.SkippedCount} skipped";
            if (order.Builder.Length > 0) line += ", builder " + NameOf(order.Builder);
            if (order.Needs.Length > 0) line += ", needs '" + Localization.instance.Localize(order.Needs) + "'";
            if (order.Blocked.Length > 0) line += ", blocked by '" + order.Blocked + "'";
            // Whether it can be cancelled is only told for upgrades.
            if (order.Kind == OrderKind.Upgrade) line += site.CanCancelUpgrade ? ", can be cancelled" : ", can't be cancelled";
            return line;
        }

        // A settler as the report sees them: where they are and what they carry, and with details their recent states and troubles, read in the game that runs them.
        private static ReportSettler Settler(Citizen c, bool details)
        {
            var r = c.Record;
            var settler = new ReportSettler
            {
                Name = r.Name,
                Job = r.Job,
                Workplace = Short(r.Workplace),
                Status = string.IsNullOrEmpty(r.Status) ? "" : Localization.instance.Localize(r.Status),
                Position = c.transform.position.V(),
                Carry = c.Carry.Serialize()
            };
            if (!details) return settler;
            // States live only in the game that runs the settler, so others get a note instead.
            if (c.IsOwner)
            {
                settler.Recent = c.History.Lines(UnityEngine.Time.time, s => Localization.instance.Localize(s));
                settler.Troubles = c.GetComponent<AI.CitizenAI>()?.Troubles() ?? "";
            }
            else settler.Recent = new List<string> { NotHere + " (too far from you, or another player's game runs them): their recent states and troubles are kept there" };
            return settler;
        }

        // What the report is attached to: the game, the player, the day and the speed.
        private static string Header()
        {
            var player = Player.m_localPlayer;
            var at = player != null ? FormattableString.Invariant($"({player.transform.position.x:0.0}, {player.transform.position.y:0.0}, {player.transform.position.z:0.0})") : "-";
            var day = EnvMan.instance != null ? FormattableString.Invariant($"day {EnvMan.instance.GetDay()}, time of day {EnvMan.instance.GetDayFraction():0.00}") : "";
            return "VikingColonies report " + BugReport.Stamp(DateTime.Now) + ", world " + ZNet.instance?.GetWorldName() + ", " + day
                + $", player at {at}{(player != null && player.InGodMode() ? " (god mode)" : "")}, game speed {DevRunner.Speed}x";
        }

        /// <summary>
        /// An id that matches no settler is shown as it is.
        /// </summary>
        private static string NameOf(string citizenId) => Citizen.All.FirstOrDefault(c => c != null && c.Id == citizenId)?.CitizenName ?? citizenId;
        /// <summary>
        /// Ids are cut to their first 8 characters, so two ids with the same start read the same in
        /// the report.
        /// </summary>
        private static string Short(string id) => string.IsNullOrEmpty(id) ? "" : id.Length <= 8 ? id : id.Substring(0, 8);
    }
}
