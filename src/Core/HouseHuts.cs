/*
 * Holds the yes-or-no rules around huts: whether a reading, chest or standing place falls in a
 * room, which hut types exist and in which worlds they are live, who built a house by vote over
 * its pieces' creators, and which of two clashing scans gives way. It also builds the text ids and
 * the card line a hut shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // Rules for huts: their types, who built them, and what counts as inside their room.
    public static class HouseHuts
    {
        // Metres by which a reading may miss a site outline and still count.
        public const float SiteOutline = 1f;

        // Metres a reading may sit below the floor and still count as in the room.
        public const float ReachBelow = 1f;

        // Metres a reading may sit above the floor and still count as in the room.
        public const float RoofReach = 12.3f;

        // Whether a reading is inside the site and between ReachBelow under the floor and RoofReach
        // above it.
        public static bool InRoomReach(Footprint site, float floorY, Vec3 at)
        {
            if (site == null) return false;
            // Both bounds are inclusive: with a floor at 10, heights from 9 to 22.3 pass on to the
            // outline test.
            if (at.Y < floorY - ReachBelow) return false;
            if (at.Y > floorY + RoofReach) return false;
            return site.Contains(at);
        }

        // The id of a bed place in a hut: the hut's id and the place in whole centimetres.
        public static string BedId(string hutId, Vec3 place)
        {
            // A place at (1.234, 0.5, -2) in hut "h" gives "h#p123_50_-200".
            return hutId + "#p" + WholeCentimetres(place.X) + "_" + WholeCentimetres(place.Y) + "_" + WholeCentimetres(place.Z);
        }

        private static string WholeCentimetres(float metres)
        {
            // Math.Round rounds halves to even by default, and the invariant culture keeps the
            // text the same on every machine.
            return ((long)Math.Round(metres * 100.0)).ToString(CultureInfo.InvariantCulture);
        }

        // The hut types a house may be.
        public static IEnumerable<string> Kinds { get { return s_kinds; } }

        // Whether a type id is one of the hut types.
        public static bool MayBe(string typeId)
        {
            // Type ids match exactly and case-sensitively, since the set uses the default string
            // comparer.
            return typeId != null && s_kinds.Contains(typeId);
        }

        // Whether huts are live in the named world: only test worlds.
        public static bool LiveIn(string worldName) { return TestWorlds.IsTestWorld(worldName); }

        // More than half the creators carry the placer's name. A majority, not a plurality. An empty
        // list says no.
        public static bool MostBuiltBy(IList<long> creators, long player)
        {
            if (creators == null || creators.Count == 0) return false;
            int mine = 0;
            foreach (long c in creators)
                if (c == player) mine++;
            // Doubling avoids division: with four creators, two of the player's fail (4 > 4 is
            // false) and three pass.
            return mine * 2 > creators.Count;
        }

        // Who most of the build is credited to. Ties keep the first, and an empty list reads 0.
        public static long MostCreator(IList<long> creators)
        {
            long best = 0;
            if (creators == null) return best;

            Dictionary<long, int> votes = new Dictionary<long, int>();
            int most = 0;
            foreach (long c in creators)
            {
                votes.TryGetValue(c, out int n);
                votes[c] = n = n + 1;
                // Strictly greater means the id that first reaches the top count wins: for 5, 7,
                // 7, 5, id 7 reaches two first, and the second 5 only ties it.
                if (n > most) { most = n; best = c; }
            }
            return best;
        }

        // The card line for a room: its area and its door and doorway counts. A missing room reads as
        // damaged.
        public static string RoomLine(HouseRecord house, Func<string, string> text, CampTakeDown.Counter count)
        {
            // Without a text lookup, keys are shown as they are.
            if (text == null) text = delegate(string t) { return t; };
            if (house == null) return text("$vc_house_damaged");

            List<string> bits = new List<string> { string.Format(text("$vc_house_area"), house.Area) };
            int doors = house.Doors.Count;
            // Doorways are counted as gaps, so several open edges in one gap make one doorway.
            int doorways = RoomEdges.Gaps(house.Openings).Count;
            if (doors > 0) bits.Add(count("$vc_house_doors", doors));
            if (doorways > 0) bits.Add(count("$vc_house_doorways", doorways));
            return string.Format(text("$vc_house_room"), string.Join(", ", bits.ToArray()));
        }
        // Which of two scans gives way: the later scan, then the higher user, then the higher id.
        public static bool ComesDown(double myScan, long myUser, uint myId, double theirScan, long theirUser, uint theirId)
        {
            // Returns true when this scan is the one to give way. Scan times compare exactly, and
            // only equal times fall through to the user, then to the id.
            if (myScan != theirScan) return myScan > theirScan;
            if (myUser != theirUser) return myUser > theirUser;
            return myId > theirId;
        }

        // Whether a chest stands inside the room's cells and within 1.5 metres of its floor height.
        public static bool ChestIn(RoomShape room, Vec3 chest)
        {
            if (room == null || !room.Contains(chest)) return false;
            // Floor height here is the room origin's Y, and the 1.5-metre band is inclusive above
            // and below.
            return Math.Abs(chest.Y - room.Origin.Y) <= 1.5f;
        }

        // Whether a place can be stood on: the step down is open, the spot is clear, and at least two
        // cells are free.
        public static bool StandFree(IRoomProbe probe, bool spotClear, int cells)
        {
            if (probe == null) return false;
            // The probe is asked first, so a step that is not open returns false even when the
            // spot is clear.
            if (probe.Step(0, -1, 0, 1, out _) != RoomStep.Open) return false;
            if (!spotClear) return false;
            return cells >= 2;
        }

        /// <summary>
        /// Backs both Kinds and MayBe; Kinds hands out this same set through its enumerable view.
        /// </summary>
        private static readonly HashSet<string> s_kinds = new HashSet<string>
        {
            "lumberjack_hut", "builder_hut", "longhouse", "forager_hut", "farm", "storehouse", "meadhall", "miner_hut", "smelter_hut", "watchtower"
        };
    }
}
