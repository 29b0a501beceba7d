/*
 * Works out the vertical offset that sets a piece of a taken-down house just above whichever is
 * higher: the hut's foot or the piece's own ground.
 */
namespace VikingColonies.Core
{
    /// <summary>A taken-down house's pieces let fall to the hut's own foot.</summary>
    public static class TakeDownDrop
    {
        /// <summary>How far a piece's own point is set above the ground that is its own.</summary>
        public const float OverFoot = 0.2f;

        /// <summary>The offset that hangs the piece over the hut's foot, or over the piece's own ground where that is
        /// higher. False when the piece has no foot to be hung by, and then there is nothing to set.</summary>
        public static bool HeightOffset(float point, float foot, float ground, out float offset)
        {
            // The offset stays 0 whenever false is returned.
            offset = 0f;
            if (float.IsNaN(foot)) { return false; }
            // A NaN ground falls back to the foot. For example, point 5, foot 3 and ground 4 give
            // a height of 4.2 and an offset of −0.8.
            float hang = (float.IsNaN(ground) || foot > ground ? foot : ground) + OverFoot;
            offset = hang - point;
            return true;
        }
    }
}
