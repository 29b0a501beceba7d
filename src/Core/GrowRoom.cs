/*
 * Measures how much farther a building reaches on each side at later levels than at a given level.
 * From walks the later levels and widens a side only when a level passes it by more than 0.05. It
 * records the last level that widened anything. Seen rotates the result by quarter turns to match
 * the placed rotation.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    public static class GrowRoom
    {
        public const float Worth = 1f;

        public static Growth From(IReadOnlyList<Footprint> byLevel, int fromLevel)
        {
            // Levels are 1-based. A start level that is out of range or has no footprint gives
            // null, and later levels without one are skipped.
            int at = Math.Max(1, fromLevel);
            if (at > byLevel.Count || byLevel[at - 1] == null) return null;
            float[] reach = Reach(byLevel[at - 1]);
            float[] today = (float[])reach.Clone();
            Growth growth = new Growth();
            for (int level = at + 1; level <= byLevel.Count; level++)
            {
                if (byLevel[level - 1] == null) continue;
                float[] there = Reach(byLevel[level - 1]);
                for (int side = 0; side < 4; side++)
                {
                    if (there[side] <= reach[side] + 0.05f) continue;
                    reach[side] = there[side];
                    growth.Level = level;
                }
            }
            for (int side = 0; side < 4; side++) growth.Sides[side] = reach[side] - today[side];
            return growth;
        }

        public static Growth Seen(Growth growth, int quarterTurns)
        {
            Growth seen = new Growth { Level = growth.Level };
            int turns = ((quarterTurns % 4) + 4) % 4;
            for (int side = 0; side < 4; side++) seen.Sides[(side + turns) % 4] = growth.Sides[side];
            return seen;
        }

        private static float[] Reach(Footprint f)
        {
            // Reach toward +Z, +X, -Z and -X in that order, each counted outward from the origin.
            return new[] { f.Centre.Z + f.HalfZ, f.Centre.X + f.HalfX, f.HalfZ - f.Centre.Z, f.HalfX - f.Centre.X };
        }

        public sealed class Growth
        {
            public float[] Sides { get; } = new float[4];

            public int Level { get; set; }

            /// <summary>
            /// True when any side grows by at least GrowRoom.Worth.
            /// </summary>
            public bool Worth => Sides[0] >= GrowRoom.Worth || Sides[1] >= GrowRoom.Worth ||
                                 Sides[2] >= GrowRoom.Worth || Sides[3] >= GrowRoom.Worth;
        }
    }
}
