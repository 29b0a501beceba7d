/*
 * Checks whether a piece would rest on its floor by comparing how far its drop height rises above
 * that floor against a fixed limit.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// The height rule for refusing a piece that would hang in mid-air.
    /// </summary>
    public static class DropRules
    {
        /// <summary>How far above its floor a piece may drop and still count as grounded.</summary>
        public const float MaxAboveFloor = 1.5f;

        /// <summary>True when a piece's drop height may rest on its floor.</summary>
        public static bool WithinReach(float dropHeight, float floorHeight)
        {
            // Only the rise is limited: 1.5 above the floor passes, 1.6 does not, and any drop
            // height at or below the floor passes.
            return dropHeight - floorHeight <= MaxAboveFloor;
        }
    }
}
