/*
 * Works out how many fuel items to fetch for a fire below half full, without overfilling it or
 * taking the chests below the reserve.
 */
using System;

namespace VikingColonies.Core
{
    public static class FireFuel
    {
        public const int Keep = 10;

        public static int ToFetch(float fuel, float max, int inChests, int keep = Keep)
        {
            if (max <= 0f || fuel >= max / 2f) return 0;

            // Example: max 10, fuel 3, 12 in chests gives worth 3, room 7 and spare 2, so 2 are
            // fetched.
            var worth = (int)Math.Ceiling(max / 2f - fuel) + 1;
            var room = (int)Math.Floor(max - fuel);
            return Math.Max(0, Math.Min(worth, Math.Min(room, inChests - keep)));
        }
    }
}
