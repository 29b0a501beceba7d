/*
 * Sorts building pieces into walls and floor tiles by name and height against the floor, and names
 * why a room failed its shelter check.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>Pure rules for telling room walls and floor tiles.</summary>
    public static class RoomRules
    {
        public const float OnTheGround = 0.6f;
        public const float UnderTheFloor = 0.1f;
        public const string WhyFloorTiles = "floor-tiles";
        public const string WhyUnsheltered = "unsheltered";

        /// <summary>A wall piece, not a roof, whose bottom stands on the floor and whose top rises above it.</summary>
        public static bool IsRoomWall(string prefab, float bottomAboveFloor, float topAboveFloor = float.MaxValue)
        {
            // Example: a "wall" piece with bottom 0.5 and top 3 above the floor counts; one with
            // bottom 1.0, or a name also holding "roof", does not. The default top always passes.
            return !string.IsNullOrEmpty(prefab)
                && prefab.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0
                && prefab.IndexOf("roof", StringComparison.OrdinalIgnoreCase) < 0
                && bottomAboveFloor <= OnTheGround
                && topAboveFloor > UnderTheFloor;
        }

        /// <summary>True for pieces named as floors.</summary>
        public static bool IsFloorTile(string prefab)
        {
            return !string.IsNullOrEmpty(prefab)
                && prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Names the failure: floor tiles when more than half of the samples were under floor tiles only.</summary>
        public static string WhyNotSheltered(int underTilesOnly, int sampled)
        {
            // A strict majority: 3 of 6 gives unsheltered, 4 of 6 gives floor-tiles, and no
            // samples gives unsheltered.
            return sampled > 0 && underTilesOnly * 2 > sampled ? WhyFloorTiles : WhyUnsheltered;
        }
    }
}
