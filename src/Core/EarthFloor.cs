/*
 * Turns a building plan into ground spots under its roofs. First it marks every unit square whose
 * middle lies within a metre of a roof piece on both axes. It then cuts each marked square along a
 * grid of the given spacing and grows one box per grid block from the parts that fall inside that
 * block. Each box's middle becomes one spot, and the spots come back sorted by X then Z. Only a
 * roof piece's horizontal position is used; an empty or null plan gives no spots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The ground spots under a plan's roofs: every unit square within a metre of a roof piece
    /// counts as covered, and the covered squares are split on a grid of the given spacing, one
    /// spot in the middle of each grid block's covered span.
    /// </summary>
    public static class EarthFloor
    {
        /// <summary>True for a roof piece: its prefab name holds "roof" but not "wall".</summary>
        public static bool IsRoof(string prefab)
        {
            var name = (prefab ?? "").ToLowerInvariant();
            // The test runs on the lowercased name, so "Roof_Wall" counts as a wall and is not
            // treated as a roof.
            return name.Contains("roof") && !name.Contains("wall");
        }

        /// <summary>The ground spots for a plan, ordered by X and then by Z.</summary>
        public static List<GroundPoint> Spots(IEnumerable<PlannedPiece> plan, float spacing)
        {
            var roofs = (plan ?? Enumerable.Empty<PlannedPiece>())
                .Where(p => p != null && p.IsValid && IsRoof(p.Prefab))
                .Select(p => p.Position)
                .ToList();
            var covered = new HashSet<long>();
            var spots = new Dictionary<long, Block>();
            // A spacing below 0.5, including zero or a negative value, is raised to 0.5, which
            // keeps the grid loops finite.
            var step = Math.Max(0.5f, spacing);
            foreach (var r in roofs)
            {
                for (var sx = (int)Math.Floor(r.X - 1f); sx <= (int)Math.Floor(r.X + 1f); sx++)
                {
                    for (var sz = (int)Math.Floor(r.Z - 1f); sz <= (int)Math.Floor(r.Z + 1f); sz++)
                    {
                        var cx = sx + 0.5f;
                        var cz = sz + 0.5f;
                        // The test is per axis, so reach forms a square rather than a circle. For
                        // a roof at X 3.2 the loop spans squares 2 to 4: middles 2.5 and 3.5 are
                        // within a metre and 4.5 is not. A failed Add means another roof already
                        // covered the square, so each square is shared out only once.
                        if (Math.Abs(cx - r.X) > 1.001f || Math.Abs(cz - r.Z) > 1.001f ||
                            !covered.Add(Key(sx, sz)))
                        {
                            continue;
                        }

                        // The square's share of the spot grid: every grid block the square
                        // touches, clipped to it.
                        for (var gx = (int)Math.Floor(sx / step); gx * step < sx + 1f - 0.001f; gx++)
                        {
                            for (var gz = (int)Math.Floor(sz / step); gz * step < sz + 1f - 0.001f; gz++)
                            {
                                // With step 2 and square 3, the blocks start at floor(3/2) = 1 and
                                // the loop stops at block 2, since 4 is not below 3.999. Block 1's
                                // span of 2 to 4, clipped to the square, gives 3 to 4. The 0.001
                                // margins keep a block that only touches the square's edge from
                                // receiving a sliver.
                                var x0 = Math.Max(sx, gx * step);
                                var x1 = Math.Min(sx + 1f, (gx + 1) * step);
                                var z0 = Math.Max(sz, gz * step);
                                var z1 = Math.Min(sz + 1f, (gz + 1) * step);
                                if (x1 - x0 <= 0.001f || z1 - z0 <= 0.001f)
                                {
                                    continue;
                                }

                                var bk = Key(gx, gz);
                                if (!spots.TryGetValue(bk, out var b))
                                {
                                    // A block's box is the smallest box around all the parts it
                                    // has claimed, and the spot later sits at that box's middle.
                                    spots[bk] = b = new Block(x0, x1, z0, z1);
                                }
                                else
                                {
                                    b.Take(x0, x1, z0, z1);
                                }
                            }
                        }
                    }
                }
            }

            return spots.Values
                        .Select(b => new GroundPoint((b.X0 + b.X1) / 2f, (b.Z0 + b.Z1) / 2f))
                        .OrderBy(s => s.X).ThenBy(s => s.Z)
                        .ToList();
        }

        private static long Key(int a, int b)
        {
            // Casting b to uint stops a negative b from sign-extending over a's high bits, so (-1,
            // 0) and (0, -1) get different keys.
            return ((long)a << 32) ^ (uint)b;
        }

        /// <summary>A grid block's span, grown as squares claim their share of it.</summary>
        private sealed class Block
        {
            public float X0, X1, Z0, Z1;

            public Block(float x0, float x1, float z0, float z1)
            {
                X0 = x0;
                X1 = x1;
                Z0 = z0;
                Z1 = z1;
            }

            public void Take(float x0, float x1, float z0, float z1)
            {
                X0 = Math.Min(X0, x0);
                X1 = Math.Max(X1, x1);
                Z0 = Math.Min(Z0, z0);
                Z1 = Math.Max(Z1, z1);
            }
        }
    }
}
