using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// What burning bits say: whether a burn has gone on too long, and whether
    /// a spot is still within the burning patch.
    /// </summary>
    public static class BurnRules
    {
        public const float Seconds = 4f;
        public const float Patch = 2f;
        /// <summary>
        /// Both bounds are inclusive: exactly 4 seconds counts as stuck, and exactly 2 metres away
        /// still counts as inside the patch.
        /// </summary>
        public static bool StuckBurning(bool burning, float seconds) => burning && seconds >= Seconds;
        public static bool StillThere(float dx, float dz) => Math.Sqrt(dx * dx + dz * dz) <= Patch;
    }
}
