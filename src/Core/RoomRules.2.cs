using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// What counts as a wall of a room.
    /// </summary>
    public static class RoomRules
    {
        // A wall's bottom may be at most this far above the floor.
        public const float OnTheGround = 0.6f;

        // A wall's top has to be more than this far above the floor.
        public const float UnderTheFloor = 0.1f;

        public static bool IsRoomWall(string prefab, float bottomAboveFloor,
            float topAboveFloor = float.MaxValue)
        {
            // Any name with "wall" counts, unless it also has "roof", which excludes roof-wall
            // pieces.
            return !string.IsNullOrEmpty(prefab)
                && prefab.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0
                && prefab.IndexOf("roof", StringComparison.OrdinalIgnoreCase) < 0
                && bottomAboveFloor <= OnTheGround && topAboveFloor > UnderTheFloor;
        }
    }
}
