/*
 * Gives a compass token and a rounded distance for pointing the way to something, and treats 15
 * metres or less as being at the building.
 */
using System;

namespace VikingColonies.Core
{
    // "Show me the X": how far it is and which way.
    public static class ShowMe
    {
        public const float PinSeconds = 60f;

        // Within fifteen metres he is at the building.
        public const float AtMetres = 15f;

        public static string Way(float dx, float dz)
        {
            return Compass.WayToken(dx, dz);
        }

        // Up to thirty metres to the metre; past that, to tens.
        public static int Metres(float metres)
        {
            // Example: 24.5 becomes 25, 30 stays 30, 34 becomes 30 and 35 becomes 40. 30.4 goes
            // through the tens branch and becomes 30.
            return metres > 30f
                ? (int)(Math.Round(metres / 10.0, MidpointRounding.AwayFromZero) * 10)
                : (int)Math.Round(metres, MidpointRounding.AwayFromZero);
        }

        public static bool AtBuilding(float metres)
        {
            return metres <= AtMetres;
        }
    }
}
