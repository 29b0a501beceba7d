using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// What walking a ground trip is compared against: the shortest flat way, going
    /// round a hut's footprint rather than through it.
    /// </summary>
    public static class WalkCheck
    {
        /// <summary>How much longer than the shortest way's distance walking it may
        /// be, as a proportion.</summary>
        public const float DetourFactor = 1.25f;
        /// <summary>The extra distance allowed on top of <see cref="DetourFactor"/>.</summary>
        public const float DetourSlack = 3f;
        /// <summary>The longest a way may leave a mover standing at a time.</summary>
        public const float StopAllowed = 1.5f;

        /// <summary>Whether a way is one worth walking along: no longer than the
        /// shortest way times <see cref="DetourFactor"/> plus <see cref="DetourSlack"/>,
        /// and no stop longer than <see cref="StopAllowed"/>.</summary>
        public static bool Smooth(float walked, float shortest, float longestStop)
            => walked <= shortest * DetourFactor + DetourSlack && longestStop <= StopAllowed;

        /// <summary>
        /// The shortest flat way from one point to another that does not cut through
        /// <paramref name="box"/>: straight when nothing is in between, otherwise by
        /// the box's corners.
        /// </summary>
        /// <param name="box">The hut's footprint.</param>
        public static float ShortestAround(Vec3 from, Vec3 to, Footprint box)
        {
            // An end inside the footprint is moved to its nearest edge, and the
            // distance moved is added back after the search.
            float fix = 0;
            // Both ends add to the same fix, so an end pulled 0.4 m out of the box and the other
            // 0.2 m out adds 0.6 m.
            from = OntoEdge(from, box, ref fix);
            to = OntoEdge(to, box, ref fix);

            // Dijkstra over the two ends and the four corners.
            var points = new List<Vec3> { from, to };
            points.AddRange(box.Corners());
            int n = points.Count;
            var dist = new float[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) dist[i] = float.MaxValue;
            // Point 0 is the start and point 1 the end; the four corners follow.
            dist[0] = 0f; // the starting point
            for (int round = 0; round < n; round++)
            {
                // The nearest point not yet settled - with six points the plain scan
                // is as good as a heap.
                int hub = -1;
                for (int i = 0; i < n; i++)
                    if (!done[i] && (hub < 0 || dist[i] < dist[hub])) hub = i;
                // Stops once the remaining points cannot be reached.
                if (hub < 0 || dist[hub] == float.MaxValue) break;
                done[hub] = true;
                if (hub == 1) break; // the end is settled and cannot come down
                for (int i = 0; i < n; i++)
                {
                    // An edge that passes through the box's inside is not allowed; edges that run
                    // along a side are kept by the inset in Crosses.
                    if (done[i] || Crosses(points[hub], points[i], box)) continue;
                    float alt = dist[hub] + Flat(points[hub], points[i]);
                    if (alt < dist[i]) dist[i] = alt;
                }
            }
            // If the end is never reached this stays float.MaxValue plus the fix.
            return dist[1] + fix;
        }

        /// <summary>
        /// The fair walking distance between two points, each possibly inside a hut:
        /// straight under one roof, otherwise by way of the huts' doors and round the
        /// footprint the way leads into.
        /// </summary>
        public static float FairWay(Vec3 from, Vec3 to, Footprint fromHut, Vec3 fromDoor,
            Footprint toHut, Vec3 toDoor)
        {
            // Under one roof all the way.
            if (ReferenceEquals(fromHut, toHut)) return Flat(from, to);
            // From outside into a hut: round it to its door, then in.
            if (fromHut == null) return ShortestAround(from, toDoor, toHut) + Flat(toDoor, to);
            // Out of a hut: to its door, then round it.
            if (toHut == null) return Flat(from, fromDoor) + ShortestAround(fromDoor, to, fromHut);
            // Out of one hut and into another.
            return Flat(from, fromDoor) + ShortestAround(fromDoor, toDoor, toHut) + Flat(toDoor, to);
        }

        /// <summary>Distance between two spots on the ground, ignoring height.</summary>
        private static float Flat(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Splits a square grid of ground points across <paramref name="half"/> either
        /// side of <paramref name="centre"/>, spaced no more than
        /// <paramref name="radius"/> apart, into batches whose points lie more than
        /// twice <paramref name="radius"/> apart on each axis.
        /// </summary>
        /// <returns>The batches; a single batch holding only the centre when
        /// <paramref name="half"/> or <paramref name="radius"/> is not positive.</returns>
        public static List<List<GroundPoint>> LevelBatches(
            GroundPoint centre, float half, float radius)
        {
            var batches = new List<List<GroundPoint>>();
            if (half <= 0f || radius <= 0f)
            {
                batches.Add(new List<GroundPoint> { centre });
                return batches;
            }
            // Enough columns that neighbouring points are no more than radius apart.
            int columns = (int)Math.Ceiling(2f * half / radius) + 1;
            float cell = 2f * half / (columns - 1);
            // Points of one batch are this many cells apart. With cell 4 and radius 4, squares =
            // 3, so points are 12 m apart, which is more than 2 × 4.
            int squares = (int)Math.Floor(2f * radius / cell) + 1;
            for (int a = 0; a < squares; a++)
                for (int b = 0; b < squares; b++)
                {
                    var batch = new List<GroundPoint>();
                    for (int i = a; i < columns; i += squares)
                        for (int j = b; j < columns; j += squares)
                            batch.Add(new GroundPoint(
                                centre.X - half + i * cell, centre.Z - half + j * cell));
                    if (batch.Count > 0) batches.Add(batch);
                }
            return batches;
        }

        private static Vec3 OntoEdge(Vec3 point, Footprint box, ref float extra)
        {
            Quat world = box.Rotation;
            Vec3 d = world.Inverse.Rotate(point - box.Centre);
            float dx = box.HalfX - Math.Abs(d.X), dz = box.HalfZ - Math.Abs(d.Z);
            // A point on or outside an edge is left where it is.
            if (dx <= 0f || dz <= 0f) return point;
            // Out through the nearer side.
            if (dx < dz) { extra += dx; return box.ToWorld(Math.Sign(d.X == 0f ? 1f : d.X) * box.HalfX, d.Z); }
            { extra += dz; return box.ToWorld(d.X, Math.Sign(d.Z == 0f ? 1f : d.Z) * box.HalfZ); }
        }

        private static bool Crosses(Vec3 a, Vec3 b, Footprint box)
        {
            // Both ends in the footprint's own frame, then the segment clipped
            // against the box (Liang-Barsky).
            Quat world = box.Rotation;
            Vec3 aLocal = world.Inverse.Rotate(a - box.Centre);
            world = box.Rotation;
            Vec3 bLocal = world.Inverse.Rotate(b - box.Centre);
            float t0 = 0f, t1 = 1f;
            // 1 mm thinner than the box: a leg along its edge does not cross it.
            const float Eps = 0.001f;
            // Each Clip trims the parameter range against one side of the box, shrunk by Eps.
            return Clip(-(bLocal.X - aLocal.X), aLocal.X + box.HalfX - Eps, ref t0, ref t1)
                && Clip(bLocal.X - aLocal.X, box.HalfX - Eps - aLocal.X, ref t0, ref t1)
                && Clip(-(bLocal.Z - aLocal.Z), aLocal.Z + box.HalfZ - Eps, ref t0, ref t1)
                && Clip(bLocal.Z - aLocal.Z, box.HalfZ - Eps - aLocal.Z, ref t0, ref t1)
                && t1 - t0 > 1e-4f;
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // A segment parallel to this side crosses only if it lies inside it.
            if (Math.Abs(p) < 1e-9f) return q > 0f;
            float t = q / p;
            if (p < 0f)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }
    }
}
