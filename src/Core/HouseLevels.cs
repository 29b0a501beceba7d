/*
 * Holds a fixed table of what each level of each hut type asks of its room, and checks a room's
 * measured facts against it. Rows are looked up by type and one-based level. Needs turns one row
 * into a list of needs, each giving what the room has and what it wants. Meets, WorksAs and
 * FirstShort all read that list, and HalfCost halves a materials bill, rounding up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // What one paid level asks of the room it stands in. Zero in a count means the level asks
    // nothing of it.
    public sealed class HouseLevelRow
    {
        public int Area;
        public int Beds;
        public int Chests;
        public int Comfort;
        /// <summary>
        /// A true Table counts as one more station in the stations need, and it is listed as
        /// missing under TableWord.
        /// </summary>
        public bool Table;
        /// <summary>
        /// Starts empty, so rows that ask for no station need not set it; Needs still tolerates a
        /// null.
        /// </summary>
        public string[] Stations = new string[0];
    }

    // The room needs of each level of each hut type.
    public static class HouseLevels
    {
        /// <summary>
        /// Put in a stations need's missing list when the row wants a table and the room has none.
        /// </summary>
        public const string TableWord = "table";

        /// <summary>
        /// Keyed by exact type id. Each array holds levels 1 to 5 in order, so index 0 is level 1,
        /// and level 1 of most huts asks nothing, so any room meets it.
        /// </summary>
        private static readonly Dictionary<string, HouseLevelRow[]> s_rows
            = new Dictionary<string, HouseLevelRow[]>(StringComparer.Ordinal)
            {
                { "longhouse", new[]
                {
                    new HouseLevelRow { Beds = 1 },
                    new HouseLevelRow { Area = 33, Beds = 4, Comfort = 6 },
                    new HouseLevelRow { Area = 50, Beds = 6, Comfort = 6 },
                    new HouseLevelRow { Area = 67, Beds = 8, Comfort = 6 },
                    new HouseLevelRow { Area = 84, Beds = 10, Comfort = 9 },
                } },
                { "meadhall", new[]
                {
                    new HouseLevelRow { Table = true, Stations = new[] { "piece_cauldron" } },
                    new HouseLevelRow
                    {
                        Area = 42, Table = true, Comfort = 5,
                        Stations = new[] { "piece_cauldron", "piece_cookingstation" }
                    },
                    new HouseLevelRow
                    {
                        Area = 67, Table = true, Comfort = 6,
                        Stations = new[] { "piece_cauldron", "piece_cookingstation", "piece_cookingstation_iron", "piece_preptable" }
                    },
                    new HouseLevelRow
                    {
                        Area = 67, Table = true, Comfort = 6,
                        Stations = new[] { "piece_cauldron", "piece_cookingstation", "piece_cookingstation_iron", "piece_preptable", "piece_oven" }
                    },
                    new HouseLevelRow
                    {
                        Area = 67, Table = true, Comfort = 9,
                        Stations = new[] { "piece_cauldron", "piece_cookingstation", "piece_cookingstation_iron", "piece_preptable", "piece_oven" }
                    },
                } },
                { "storehouse", new[]
                {
                    new HouseLevelRow { Chests = 1 },
                    new HouseLevelRow { Area = 25, Chests = 6 },
                    new HouseLevelRow { Area = 42, Chests = 9 },
                    new HouseLevelRow { Area = 42, Chests = 10 },
                    new HouseLevelRow { Area = 42, Chests = 12 },
                } },
                { "lumberjack_hut", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 10 },
                    new HouseLevelRow { Area = 18 },
                    new HouseLevelRow { Area = 18 },
                    new HouseLevelRow { Area = 18 },
                } },
                { "builder_hut", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 16 },
                    new HouseLevelRow { Area = 26 },
                    new HouseLevelRow { Area = 26 },
                    new HouseLevelRow { Area = 26 },
                } },
                { "forager_hut", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 16 },
                    new HouseLevelRow { Area = 33 },
                    new HouseLevelRow { Area = 33 },
                    new HouseLevelRow { Area = 33 },
                } },
                { "farm", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 25 },
                    new HouseLevelRow { Area = 42 },
                    new HouseLevelRow { Area = 42 },
                    new HouseLevelRow { Area = 42 },
                } },
                { "miner_hut", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 16 },
                    new HouseLevelRow { Area = 33 },
                    new HouseLevelRow { Area = 33 },
                    new HouseLevelRow { Area = 33 },
                } },
                { "smelter_hut", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 14 },
                    new HouseLevelRow { Area = 14 },
                    new HouseLevelRow { Area = 14 },
                    new HouseLevelRow { Area = 14 },
                } },
                { "watchtower", new[]
                {
                    new HouseLevelRow(),
                    new HouseLevelRow { Area = 7 },
                    new HouseLevelRow { Area = 7 },
                    new HouseLevelRow { Area = 7 },
                    new HouseLevelRow { Area = 7 },
                } },
            };

        public static HouseLevelRow[] RowsOf(string typeId)
        {
            // Returns the stored array itself, or null for a null or unknown type.
            HouseLevelRow[] rows;
            return typeId != null && s_rows.TryGetValue(typeId, out rows) ? rows : null;
        }

        // What level (n) asks of the room, given its facts: area, beds, chests, stations and comfort,
        // in that order.
        public static IReadOnlyList<HouseNeed> Needs(string typeId, int level, HouseRoomFacts facts)
        {
            return Needs(RowsOf(typeId), level, facts);
        }

        public static IReadOnlyList<HouseNeed> Needs(HouseLevelRow[] rows, int level, HouseRoomFacts facts)
        {
            List<HouseNeed> needs = new List<HouseNeed>();
            HouseLevelRow row = Row(rows, level);
            // An unknown type or an out-of-range level gives an empty list.
            if (row == null) return needs;
            if (row.Area > 0) needs.Add(Count(HouseNeedKind.Room, facts.Area, row.Area));
            if (row.Beds > 0) needs.Add(Count(HouseNeedKind.Beds, facts.Beds, row.Beds));
            if (row.Chests > 0) needs.Add(Count(HouseNeedKind.Chests, facts.Chests, row.Chests));
            if (row.Table || (row.Stations != null && row.Stations.Length > 0))
            {
                // Station ids match exactly; extra stations in the room are ignored, and repeated
                // ones count once.
                HashSet<string> have = new HashSet<string>(facts.Stations ?? new string[0], StringComparer.Ordinal);
                // Meadhall level 2 with only piece_cauldron and no table leaves
                // piece_cookingstation and table missing, so it wants 3 and has 1.
                List<string> missing = (row.Stations ?? new string[0]).Where(delegate(string s) { return !have.Contains(s); }).ToList();
                if (row.Table && !facts.Table) missing.Add(TableWord);
                int want = (row.Stations != null ? row.Stations.Length : 0) + (row.Table ? 1 : 0);
                needs.Add(new HouseNeed
                {
                    Kind = HouseNeedKind.Stations,
                    Have = want - missing.Count,
                    Want = want,
                    Met = missing.Count == 0,
                    Missing = missing.ToArray(),
                });
            }
            // Comfort comes last, after stations, so FirstShort reports a short station before
            // short comfort.
            if (row.Comfort > 0) needs.Add(Count(HouseNeedKind.Comfort, facts.Comfort, row.Comfort));
            return needs;
        }

        public static bool Meets(string typeId, int level, HouseRoomFacts facts)
        {
            return Meets(RowsOf(typeId), level, facts);
        }

        public static bool Meets(HouseLevelRow[] rows, int level, HouseRoomFacts facts)
        {
            // The row check is needed because a missing row gives no needs, and All over no needs
            // reads as met; a real row with no needs, such as lumberjack_hut level 1, is met by
            // any room.
            return Row(rows, level) != null && Needs(rows, level, facts).All(delegate(HouseNeed n) { return n.Met; });
        }

        // The level a house's room meets, at or below the paid one, never below one.
        public static int WorksAs(string typeId, int paidLevel, HouseRoomFacts facts)
        {
            return WorksAs(RowsOf(typeId), paidLevel, facts);
        }

        public static int WorksAs(HouseLevelRow[] rows, int paidLevel, HouseRoomFacts facts)
        {
            // Counts down from the clamped paid level and stops at the first level that is met;
            // level 1 is returned without a check. A longhouse paid to 3 with area 40, 6 beds and
            // comfort 6 fails level 3 on area 50, and works as 2.
            for (int l = HutLevels.Clamp(paidLevel); l > 1; l--) if (Meets(rows, l, facts)) return l;
            return 1;
        }

        // The first need a level does not meet, or a met need when none is short.
        public static HouseNeed FirstShort(string typeId, int level, HouseRoomFacts facts)
        {
            return FirstShort(RowsOf(typeId), level, facts);
        }

        public static HouseNeed FirstShort(HouseLevelRow[] rows, int level, HouseRoomFacts facts)
        {
            foreach (HouseNeed n in Needs(rows, level, facts))
                if (!n.Met) return n;
            // When nothing is short, this returns a met need with the default kind and zero
            // counts, never null.
            return new HouseNeed { Met = true, Missing = new string[0] };
        }

        // Round materials up at halving: one item stays one, never nothing.
        public static Dictionary<string, int> HalfCost(IReadOnlyDictionary<string, int> designCost)
        {
            Dictionary<string, int> outv = new Dictionary<string, int>(StringComparer.Ordinal);
            if (designCost == null) return outv;
            foreach (KeyValuePair<string, int> kv in designCost)
                if (kv.Value > 0) outv[kv.Key] = (kv.Value + 1) / 2;
            return outv;
        }

        private static HouseLevelRow Row(HouseLevelRow[] rows, int level)
        {
            if (rows == null || level < 1 || level > rows.Length) return null;
            // Levels are one-based, so level 1 reads index 0.
            return rows[level - 1];
        }

        private static HouseNeed Count(HouseNeedKind kind, int have, int want)
        {
            // Met when the room has at least as many as wanted; equal is enough.
            return new HouseNeed { Kind = kind, Have = have, Want = want, Met = have >= want, Missing = new string[0] };
        }
    }
}
