using System;

namespace VikingColonies.Core
{
    // The game speeds the mod allows, from 1 to Max.
    public static class GameSpeed
    {
        public const int Max = 5;

        public static int Clamp(int speed)
        {
            // Values below 1, zero and negatives included, become 1.
            return Math.Max(1, Math.Min(Max, speed));
        }
    }
}
