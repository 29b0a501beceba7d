/*
 * Two height and floor helpers for building: DropRules says whether a drop is low enough above a
 * floor, and EarthFloor turns the roof pieces of a hut's plan into ground points beneath them.
 * Spots marks the 1 m cells whose centres lie within about 1 m of a roof piece, counts each cell
 * once however many roofs cover it, gathers the cells into blocks spacing wide, and returns each
 * block's average centre, sorted by X and then Z.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class DropRules
    {
        public const float MaxAboveFloor = 1.5f;
        /// <summary>
        /// For example, a drop at 2.4 over a floor at 1.0 is 1.4 above it, so it is within reach.
        /// </summary>
        public static bool WithinReach(float dropHeight, float floorHeight) => dropHeight - floorHeight <= MaxAboveFloor;
    }

    public static class EarthFloor
    {
        /// <summary>A roof piece, and not a wall.</summary>
        public static bool IsRoof(string prefab)
        {
            // A null prefab counts as empty; the match is case-insensitive.
            var p = (prefab ?? "").ToLowerInvariant();
            return p.Contains("roof") && !p.Contains("wall");
        }

        public static List<GroundPoint> Spots(IEnumerable<PlannedPiece> plan, float spacing)
        {
            var roof = (plan ?? Enumerable.Empty<PlannedPiece>())
                .Where(p => p != null && p.IsValid && IsRoof(p.Prefab))
                .Select(p => p.Position)
                .ToList();
            var seen = new HashSet<long>();
            var blocks = new Dictionary<long, Block>();
            // Blocks are at least 0.5 m wide.
            float size = System.Math.Max(0.5f, spacing);
            foreach (var pos in roof)
            {
                // Cells run from floor(X - 1) to floor(X + 1). For a piece at X 3.2 the centres
                // are 2.5, 3.5 and 4.5, and the next check drops 4.5, which is 1.3 away.
                for (int x = (int)System.Math.Floor(pos.X - 1f); x <= (int)System.Math.Floor(pos.X + 1f); x++)
                {
                    for (int z = (int)System.Math.Floor(pos.Z - 1f); z <= (int)System.Math.Floor(pos.Z + 1f); z++)
                    {
                        float cx = x + 0.5f, cz = z + 0.5f;
                        if (System.Math.Abs(cx - pos.X) > 1.001f || System.Math.Abs(cz - pos.Z) > 1.001f) continue;
                        // Cells shared by overlapping roofs are counted once, so they do not weigh
                        // a block's average twice.
                        if (!seen.Add(Key(x, z))) continue;
                        long key = Key((int)System.Math.Floor(cx / size), (int)System.Math.Floor(cz / size));
                        Block block;
                        if (!blocks.TryGetValue(key, out block)) blocks[key] = block = new Block();
                        block.X += cx;
                        block.Z += cz;
                        block.Count++;
                    }
                }
            }
            return blocks.Values
                .Select(b => new GroundPoint(b.X / b.Count, b.Z / b.Count))
                .OrderBy(s => s.X)
                .ThenBy(s => s.Z)
                .ToList();
        }

        /// <summary>
        /// x takes the high 32 bits and z, as uint, the low 32, so different cells always get
        /// different keys.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        private sealed class Block
        {
            public float X;
            public float Z;
            public int Count;
        }
    }
}
