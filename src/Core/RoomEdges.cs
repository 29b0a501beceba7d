/*
 * Geometry for the edges of a room's grid cells. CrossesDoorway tests a step against a doorway
 * line in the XZ plane, ignoring Y. GapWidth measures a clear opening through a caller probe. Gaps
 * joins neighbouring open cell edges that face the same way into runs, using a per-direction
 * dictionary keyed by packed cell coordinates. DistinctDoors groups door edges by their Door id.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>Doorways and gaps along a room's edges.</summary>
    public static class RoomEdges
    {
        /// <summary>
        /// Added to a doorway's half width when testing where a step crosses.
        /// </summary>
        public const float DoorSlack = 0.05f;

        /// <summary>
        /// Tolerance around the doorway line, within which a point counts as on it.
        /// </summary>
        public const float OnTheLine = 0.01f;

        public const float WideEnough = 0.8f;

        /// <summary>
        /// Whether the step from <paramref name="a"/> to <paramref name="b"/> crosses the doorway centred on
        /// <paramref name="middle"/> facing <paramref name="forward"/>, within its half width.
        /// </summary>
        public static bool CrossesDoorway(Vec3 a, Vec3 b, Vec3 middle, Vec3 forward, float halfWidth)
        {
            // Only the horizontal part of forward is used, and a vertical or zero forward never
            // matches.
            var length = Math.Sqrt((double)forward.X * forward.X + (double)forward.Z * forward.Z);
            if (length < 1e-06)
            {
                return false;
            }

            var nx = (float)(forward.X / length);
            var nz = (float)(forward.Z / length);
            var sideA = (a.X - middle.X) * nx + (a.Z - middle.Z) * nz;
            var sideB = (b.X - middle.X) * nx + (b.Z - middle.Z) * nz;
            // Both ends lying on the doorway line means the step runs along the doorway, not
            // through it.
            if (Math.Abs(sideA) <= OnTheLine && Math.Abs(sideB) <= OnTheLine)
            {
                return false;
            }

            if ((sideA > OnTheLine && sideB > OnTheLine) || (sideA < -OnTheLine && sideB < -OnTheLine))
            {
                return false;
            }

            // t is where the step meets the line, clamped to the segment. The zero guard avoids
            // dividing by zero.
            var t = Math.Abs(sideA - sideB) < 1e-06f ? 0f : Math.Max(0f, Math.Min(1f, sideA / (sideA - sideB)));
            var x = a.X + (b.X - a.X) * t;
            var z = a.Z + (b.Z - a.Z) * t;
            // The cross-product term is the distance along the doorway from its middle. Example:
            // middle at the origin, forward (0,0,1), a step from z=-1 to z=1 at x=0.4 crosses at
            // t=0.5, and 0.4 ≤ 0.45+0.05 passes for a half width of 0.45.
            return Math.Abs((x - middle.X) * nz - (z - middle.Z) * nx) <= halfWidth + DoorSlack;
        }

        /// <summary>How wide the clear gap around the middle is, swept both ways up to <paramref name="reach"/>. 0 when the middle itself is not clear.</summary>
        public static float GapWidth(Func<float, bool> clearAt, float sweep, float reach, float radius)
        {
            if (clearAt == null || sweep <= 0f || !clearAt(0f))
            {
                return 0f;
            }

            // Each side adds its last clear offset, then the probe's radius on both sides and one
            // sweep step are added. Example: sweep 0.1, radius 0.2, clear to 0.3 on one side and
            // 0.2 on the other gives 0.3+0.2+0.4+0.1 = 1.0.
            return ClearTo(clearAt, 1f, sweep, reach) + ClearTo(clearAt, -1f, sweep, reach) + 2f * radius + sweep;
        }

        /// <summary>The openings grouped into runs of neighbouring cells facing the same way.</summary>
        public static List<List<RoomEdge>> Gaps(IList<RoomEdge> openings)
        {
            var gaps = new List<List<RoomEdge>>();
            if (openings == null)
            {
                return gaps;
            }

            var byCell = new Dictionary<long, RoomEdge>[4];
            for (var i = 0; i < 4; i++)
            {
                byCell[i] = new Dictionary<long, RoomEdge>();
            }

            foreach (var edge in openings)
            {
                // A later opening in the same cell and direction replaces an earlier one.
                byCell[Direction(edge.Dx, edge.Dz)][CellKey(edge.X, edge.Z)] = edge;
            }

            var started = new HashSet<long>[4];
            for (var i = 0; i < 4; i++)
            {
                started[i] = new HashSet<long>();
            }

            foreach (var edge in openings)
            {
                var direction = Direction(edge.Dx, edge.Dz);
                // Edges facing along Z run along X, and all others run along Z.
                var stepX = edge.Dz != 0 ? 1 : 0;
                var stepZ = edge.Dz == 0 ? 1 : 0;
                // A run starts only at an edge whose previous cell has no opening facing the same
                // way. started stops a repeated entry from starting the same run twice.
                if (byCell[direction].ContainsKey(CellKey(edge.X - stepX, edge.Z - stepZ))
                    || !started[direction].Add(CellKey(edge.X, edge.Z)))
                {
                    continue;
                }

                var gap = new List<RoomEdge>();
                var x = edge.X;
                var z = edge.Z;
                while (byCell[direction].TryGetValue(CellKey(x, z), out var next))
                {
                    gap.Add(next);
                    x += stepX;
                    z += stepZ;
                }

                gaps.Add(gap);
            }

            return gaps;
        }

        /// <summary>The door edges grouped by the door they belong to, in the order the doors first appear.</summary>
        public static List<List<RoomEdge>> DistinctDoors(IList<RoomEdge> doors)
        {
            var groups = new List<List<RoomEdge>>();
            if (doors == null)
            {
                return groups;
            }

            var byDoor = new Dictionary<int, List<RoomEdge>>();
            foreach (var edge in doors)
            {
                // Groups appear in the order of each door's first edge, and edges keep their input
                // order within a group.
                if (!byDoor.TryGetValue(edge.Door, out var group))
                {
                    byDoor[edge.Door] = group = new List<RoomEdge>();
                    groups.Add(group);
                }

                group.Add(edge);
            }

            return groups;
        }

        /// <summary>
        /// 0 is +X, 1 is -X, 2 is +Z, and everything else is 3, including a zero direction. X wins
        /// when both components are set.
        /// </summary>
        private static int Direction(int dx, int dz)
        {
            if (dx > 0)
            {
                return 0;
            }

            if (dx < 0)
            {
                return 1;
            }

            return dz > 0 ? 2 : 3;
        }

        private static long CellKey(int x, int z)
        {
            // z is cast to uint so a negative z does not spread its sign bits over x. Example:
            // x=1, z=-1 gives 0x1_FFFFFFFF.
            return ((long)x << 32) | (uint)z;
        }

        public static bool IsWide(float width)
        {
            return width >= 0.795f;
        }

        private static float ClearTo(Func<float, bool> clearAt, float sign, float sweep, float reach)
        {
            var clear = 0f;
            // The step count is rounded, so a reach under half a sweep gives no steps and a clear
            // distance of 0.
            var steps = (int)Math.Round(reach / sweep);
            for (var step = 1; step <= steps; step++)
            {
                var offset = step * sweep;
                if (!clearAt(sign * offset))
                {
                    // The sweep stops at the first blocked offset, so clear space beyond it is
                    // ignored.
                    break;
                }

                clear = offset;
            }

            return clear;
        }
    }

    /// <summary>Limits on how far a room search goes.</summary>
    public sealed class RoomCaps
    {
        public int MaxCells = 600;

        public float MaxReach = 32f;

        public int Walk = 8;

        public int Closed = 5;
    }
}
