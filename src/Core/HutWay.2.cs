using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// How a colonist is led from outside a hut to a spot on its far side without walking
    /// through it.
    ///
    /// The straight route is taken whenever nothing of the hut crosses it. Only a route that
    /// would run through the hut instead heads round its corners.
    /// </summary>
    public static class HutWay
    {
        /// <summary>How far the walls are grown for the test of the straight route.</summary>
        public const float Clear = 0.4f;

        /// <summary>How far the walls are grown for the corners that are walked round.</summary>
        public const float Round = 1.5f;

        /// <summary>How far beyond a fire's radius a route counts as passing it.</summary>
        public const float FireClear = 1f;

        /// <summary>
        /// The next point to walk to on the way from me to a spot: the spot itself when a path from
        /// here straight to it is clear, otherwise the first corner of the shortest way round the hut.
        /// </summary>
        public static Vec3 Next(Vec3 me, Vec3 spot, Footprint walls)
        {
            // With the colonist or the spot inside the walls no way round exists, so the spot is
            // walked to straight.
            if (walls == null || walls.Contains(me) || walls.Contains(spot)) return spot;
            // When either end lies within the grown walls, the test falls back to the bare walls
            // so the ends are not counted as crossing.
            Footprint clear = walls.Grow(Clear).Contains(me) || walls.Grow(Clear).Contains(spot)
                ? walls : walls.Grow(Clear);
            if (!Crosses(me, spot, clear)) return spot;

            // The corners come from walls grown further, so that a stop on a corner lies clear of them.
            var points = new List<Vec3> { me, spot };
            // The graph is the start at index 0, the goal at index 1 and the grown corners after
            // them.
            points.AddRange(walls.Grow(Round).Corners());
            int count = points.Count;
            var cost = new float[count];
            var from = new int[count];
            var done = new bool[count];
            for (int i = 0; i < count; i++)
            {
                cost[i] = float.MaxValue;
                from[i] = -1;
            }
            cost[0] = 0f;

            // Dijkstra over the points, where an edge exists only when the straight way between
            // two points does not cross the walls.
            for (int step = 0; step < count; step++)
            {
                int at = -1;
                for (int i = 0; i < count; i++)
                    if (!done[i] && (at < 0 || cost[i] < cost[at])) at = i;
                // The search stops once the goal is the cheapest open point, since its cost can no
                // longer fall.
                if (at < 0 || cost[at] == float.MaxValue || at == 1) break;
                done[at] = true;
                for (int next = 0; next < count; next++)
                {
                    if (done[next] || Crosses(points[at], points[next], clear)) continue;
                    float through = cost[at] + Flat(points[at], points[next]);
                    if (through >= cost[next]) continue;
                    cost[next] = through;
                    from[next] = at;
                }
            }
            // When the goal cannot be reached round the corners, it is headed for straight.
            if (from[1] < 0) return spot;

            // The chain is walked back from the goal to the point that follows the start, which is
            // the next stop.
            int step0 = 1;
            while (from[step0] != 0) step0 = from[step0];
            return points[step0];
        }

        /// <summary>
        /// The walls of the first hut whose footprint, grown by half a metre less the site margin,
        /// holds the door, shrunk by the site margin. Null when no hut holds it.
        /// </summary>
        public static Footprint WallsOfDoor(Vec3 door, IReadOnlyList<Footprint> huts, float siteMargin)
        {
            if (huts == null) return null;
            foreach (var building in huts)
            {
                if (building == null) continue;
                // A door just outside the walls still counts; the half metre gives it room and the
                // site margin is taken off both sides.
                if (building.Grow(0.5f - siteMargin).Contains(door))
                    return building.Grow(-siteMargin);
            }
            return null;
        }

        /// <summary>Whether a straight way between two points comes within a fire's reach of its centre.</summary>
        public static bool PassesFire(Vec3 a, Vec3 b, IEnumerable<FireRing> fires)
        {
            if (fires == null) return false;
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float lengthSquared = dx * dx + dz * dz;
            foreach (var fire in fires)
            {
                // For a way of almost no length, the nearest point to the fire is its start.
                float along = lengthSquared > 1e-6f
                    ? Math.Max(0f, Math.Min(1f, ((fire.X - a.X) * dx + (fire.Z - a.Z) * dz) / lengthSquared))
                    : 0f;
                float gx = a.X + along * dx - fire.X;
                float gz = a.Z + along * dz - fire.Z;
                // A negative radius counts as zero, so a fire always reaches at least FireClear.
                float reach = Math.Max(0f, fire.Radius) + FireClear;
                if (gx * gx + gz * gz <= reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the segment between two points passes through the footprint. Liang-Barsky against
        /// the footprint's edges in its own rotated frame, its sides pulled in by a millimetre.
        /// </summary>
        public static bool Crosses(Vec3 a, Vec3 b, Footprint box)
        {
            Quat inverse = box.Rotation.Inverse;
            Vec3 pa = inverse.Rotate(a - box.Centre);
            Vec3 pb = inverse.Rotate(b - box.Centre);
            // Pulling the sides in by a millimetre lets a way that only grazes an edge or a corner
            // count as not crossing.
            float halfX = box.HalfX - 0.001f, halfZ = box.HalfZ - 0.001f;
            float t0 = 0f, t1 = 1f;
            return Clip(-(pb.X - pa.X), pa.X + halfX, ref t0, ref t1) &&
                   Clip(pb.X - pa.X, halfX - pa.X, ref t0, ref t1) &&
                   Clip(-(pb.Z - pa.Z), pa.Z + halfZ, ref t0, ref t1) &&
                   Clip(pb.Z - pa.Z, halfZ - pa.Z, ref t0, ref t1) &&
                   t1 - t0 > 0.0001f;
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A way parallel to an edge crosses only if it runs inside that edge.
            if (Math.Abs(p) < 1e-9f) return q > 0f;
            float ratio = q / p;
            if (p < 0f)
            {
                if (ratio > t1) return false;
                if (ratio > t0) t0 = ratio;
            }
            else
            {
                if (ratio < t0) return false;
                if (ratio < t1) t1 = ratio;
            }
            return true;
        }

        /// <summary>
        /// Height is ignored, so the cost is the distance on the ground.
        /// </summary>
        private static float Flat(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
