/*
 * Clamps a requested game speed to a whole number from 1 to Max.
 */
namespace VikingColonies.Core
{
    using System;

    // The whole numbers vc_speed may push the game's own Time.timeScale to.
    public static class GameSpeed
    {
        public const int Max = 5;

        // The speed applied: at least 1 (the game's own normal speed, so vc_speed cannot freeze),
        // and never more than a test can watch.
        public static int Clamp(int speed)
        {
            // 0 or -3 become 1, and 9 becomes 5.
            return Math.Max(1, Math.Min(Max, speed));
        }
    }
}
