/*
 * Steers a settler around one hut's walls and checks straight paths against fires, all on the X/Z
 * plane with height ignored. Next first asks Crosses whether the direct line hits the wall box.
 * Only when it does, Next runs a shortest-path search over the corners of a widened box and
 * returns just the first waypoint, so the whole route is worked out again on every call.
 * WallsOfDoor picks the wall box for a door, and PassesFire and LeadsAwayFrom test segments
 * against fire rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core {
    public static class HutWay {
        public const float Clear = 0.4f;
        public const float Round = 1.5f;
        public const float FireClear = 1.0f;
        public static Vec3 Next(Vec3 me, Vec3 spot, Footprint walls) {
            if (walls == null || walls.Contains(me) || walls.Contains(spot)) return spot;
            // When either end already sits inside the Clear margin, the unwidened box becomes the
            // obstacle; otherwise every leg from that end would count as a crossing and no path
            // would be found.
            var want = walls.Grow(Clear).Contains(me) || walls.Grow(Clear).Contains(spot) ? walls : walls.Grow(Clear);
            if (!Crosses(me, spot, want)) return spot;
            // Node 0 is the settler and node 1 is the goal. The rest are corners of the box
            // widened by Round, which lie beyond the Clear margin, so legs between them can pass.
            var nodes = new List<Vec3> { me, spot };
            nodes.AddRange(walls.Grow(Round).Corners());
            int n = nodes.Count;
            var dist = new float[n];
            var prev = new int[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            dist[0] = 0f;
            for (int step = 0; step < n; step++) {
                int best = -1;
                for (int i = 0; i < n; i++) if (!done[i] && (best < 0 || dist[i] < dist[best])) best = i;
                // The search stops once the goal is the nearest unsettled node, because its
                // distance is then final. It also stops when nothing left can be reached.
                if (best < 0 || dist[best] == float.MaxValue || best == 1) break;
                done[best] = true;
                for (int i = 0; i < n; i++) {
                    // Only legs that stay clear of the obstacle box become edges, and each costs
                    // its flat distance.
                    if (done[i] || Crosses(nodes[best], nodes[i], want)) continue;
                    float d = dist[best] + Flat(nodes[best], nodes[i]);
                    if (d >= dist[i]) continue;
                    dist[i] = d;
                    prev[i] = best;
                }
            }
            // If no chain of corners reaches the goal, the settler falls back to walking straight
            // at it.
            if (prev[1] < 0) return spot;
            // Walks back along prev from the goal to the node whose predecessor is the settler.
            // When the goal was reached directly, this stops at once and returns the goal.
            int via = 1;
            while (prev[via] != 0) via = prev[via];
            return nodes[via];
        }
        /// <summary>
        /// Tests each hut grown by 0.5 - siteMargin but returns it grown by -siteMargin; for
        /// example, siteMargin 0.3 tests 0.2 outside the hut and returns the box 0.3 inside. Room
        /// outlines are skipped, and null means no hut matched.
        /// </summary>
        public static Footprint WallsOfDoor(Vec3 door, IReadOnlyList<Footprint> huts, float siteMargin) {
            if (huts == null) return null;
            foreach (var hut in huts)
                if (hut != null && !(hut is RoomOutline) && hut.Grow(0.5f - siteMargin).Contains(door))
                    return hut.Grow(-siteMargin);
            return null;
        }
        public static bool PassesFire(Vec3 a, Vec3 b, IEnumerable<FireRing> fires) {
            if (fires == null) return false;
            float dx = b.X - a.X, dz = b.Z - a.Z, len2 = dx * dx + dz * dz;
            foreach (var f in fires) {
                // t is the projection of the fire centre onto a→b, clamped to the segment, so it
                // gives the segment's nearest point. A zero-length segment uses a itself.
                float t = len2 > 1e-6f
                    ? Math.Max(0f, Math.Min(1f, ((f.X - a.X) * dx + (f.Z - a.Z) * dz) / len2))
                    : 0f;
                float ex = a.X + t * dx - f.X, ez = a.Z + t * dz - f.Z;
                // A negative radius counts as zero. For example, radius 2 means the segment must
                // stay more than 3 units from the centre.
                float clear = Math.Max(0f, f.Radius) + FireClear;
                if (ex * ex + ez * ez <= clear * clear) return true;
            }
            return false;
        }
        /// <summary>
        /// True when the step from a to b points at a right angle to the fire or away from it, read
        /// from the sign of the dot product. A b equal to a also counts as leading away.
        /// </summary>
        public static bool LeadsAwayFrom(Vec3 a, Vec3 b, FireRing fire) =>
            (fire.X - a.X) * (b.X - a.X) + (fire.Z - a.Z) * (b.Z - a.Z) <= 0f;
        /// <summary>
        /// Clips the segment in the box's own frame against a box inset by 0.001 per side, so a
        /// path sliding along a wall or touching a corner is not a crossing. The overlap must also
        /// cover more than 1e-4 of the segment.
        /// </summary>
        public static bool Crosses(Vec3 a, Vec3 b, Footprint box) {
            var halfSide = 0.001f;
            var localA = box.Rotation.Inverse.Rotate(a - box.Centre);
            var localB = box.Rotation.Inverse.Rotate(b - box.Centre);
            float t0 = 0f, t1 = 1f;
            return Clip(-(localB.X - localA.X), localA.X + box.HalfX - halfSide, ref t0, ref t1) &&
                   Clip(localB.X - localA.X, box.HalfX - halfSide - localA.X, ref t0, ref t1) &&
                   Clip(-(localB.Z - localA.Z), localA.Z + box.HalfZ - halfSide, ref t0, ref t1) &&
                   Clip(localB.Z - localA.Z, box.HalfZ - halfSide - localA.Z, ref t0, ref t1) &&
                   (t1 - t0) > 1e-4f;
        }
        static bool Clip(float p, float q, ref float t0, ref float t1) {
            // A segment parallel to this edge is kept only if it lies on the inner side (q > 0).
            if (Math.Abs(p) < 1e-9f) return q > 0f;
            float r = q / p;
            // p < 0 means the segment enters through this edge, so r can only raise t0. p > 0
            // means it leaves, so r can only lower t1. Either way an empty span rejects the
            // segment.
            if (p < 0f) {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            } else {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }
        static float Flat(Vec3 a, Vec3 b) {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
