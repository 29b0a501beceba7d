using System;

namespace VikingColonies.Core
{
    // Whether a settler's scale has been changed away from the one last set.
    public static class SettlerSize
    {
        public const float Tolerance = 0.01f;

        // A change in any axis beyond the deadband, against the size this code
        // last set itself.
        public static bool Changed(float x, float y, float z,
            float ownX, float ownY, float ownZ)
        {
            // Each axis is tested on its own. A drift of exactly 0.01 does not count as a change.
            return Math.Abs(x - ownX) > Tolerance
                || Math.Abs(y - ownY) > Tolerance
                || Math.Abs(z - ownZ) > Tolerance;
        }
    }
}
