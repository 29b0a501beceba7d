/*
 * Chooses which way a felled tree should fall, using flat top-down geometry only. The trunk is a
 * segment from the foot of the tree, `length` long, along a unit direction. Sixteen directions are
 * tried in order of how near they are to the preferred one. Each direction is tested against
 * axis-aligned boxes (pieces), turned footprints and standing trees. The tree overloads fall back
 * through three tiers, from missing every tree outright to hitting the fewest. All distances come
 * down to point-to-box and point-to-segment measures plus a segment-box clipping test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // An upright box seen from above, in game coordinates: X east, Z north. Its corners are
    // sorted whichever way round they are given.
    public struct GroundBox
    {
        /// <summary>
        /// The corners are sorted so that Min is never above Max, which Crosses and ToBox rely on.
        /// Given (3, 1, 1, 4), the box runs from (1, 1) to (3, 4).
        /// </summary>
        public GroundBox(float minX, float minZ, float maxX, float maxZ)
        {
            MinX = Math.Min(minX, maxX);
            MinZ = Math.Min(minZ, maxZ);
            MaxX = Math.Max(minX, maxX);
            MaxZ = Math.Max(minZ, maxZ);
        }
        public float MinX { get; }
        public float MinZ { get; }
        public float MaxX { get; }
        public float MaxZ { get; }

        /// <summary>
        /// A zero-size box at a point, so that point obstacles go through the same distance code as
        /// boxes.
        /// </summary>
        public static GroundBox At(GroundPoint point) => new GroundBox(point.X, point.Z, point.X, point.Z);
    }

    // A horizontal point on the ground, in game coordinates: X east, Z north. Height is
    // left out because where a tree lies needs only that, never how tall it is.
    public struct GroundPoint
    {
        public GroundPoint(float x, float z) { X = x; Z = z; }
        public float X { get; }
        public float Z { get; }
    }

    // What decides which way a tree is put to the ground. Kept away from Unity's Transform.
    public static class FallPlanner
    {
        /// <summary>
        /// Sixteen ways round, 22.5 degrees apart.
        /// </summary>
        private const int Directions = 16;
        public const float TreeClearance = 2.5f;
        /// <summary>
        /// The rate, in metres per metre of trunk past TreeClearance, at which the room needed
        /// around the trunk grows.
        /// </summary>
        public const float TreeStraySlope = 0.364f;
        /// <summary>
        /// The cap on the widening clearance that ClearOfWideningTrunk asks of a piece.
        /// </summary>
        public const float PieceClearanceMost = 6f;

        // A piece a player placed must be missed, unless it is itself due to come down.
        public static bool MustMiss(bool placedByPlayer, bool dueToComeDown) => placedByPlayer && !dueToComeDown;

        // Which way to put a tree down: the first way round that keeps it at least `clearance`
        // metres from every building. `preferred` is tried first, then the ways nearest to it.
        // null when every way round hits one.
        public static GroundPoint? ChooseDirection(
            GroundPoint tree, IReadOnlyList<GroundPoint> buildings, GroundPoint preferred,
            float length, float clearance)
            => ChooseDirection(tree, buildings.Select(GroundBox.At).ToList(), preferred, length, clearance);

        // The same, for buildings given as boxes. Sixteen ways round are tried.
        public static GroundPoint? ChooseDirection(
            GroundPoint tree, IReadOnlyList<GroundBox> buildings, GroundPoint preferred,
            float length, float clearance)
        {
            // A zero preferred vector falls back to angle 0, which is +X (east). Atan2 takes Z
            // before X, so angles turn from east towards north.
            double preferredAngle = preferred.X != 0f || preferred.Z != 0f
                ? Math.Atan2(preferred.Z, preferred.X)
                : 0d;
            // IEEERemainder folds each angle's offset into the range -π to π, so its absolute
            // value is the angular distance from the preferred way. The ways are tried spreading
            // outward on both sides, and the opposite way comes last.
            foreach (double angle in Enumerable.Range(0, Directions)
                .Select(i => preferredAngle + (double)i * 2 * Math.PI / Directions)
                .OrderBy(a => Math.Abs(Math.IEEERemainder(a - preferredAngle, 2 * Math.PI))))
            {
                var dir = new GroundPoint((float)Math.Cos(angle), (float)Math.Sin(angle));
                bool clear = true;
                // The building loop stops at the first building that is too near. With no
                // buildings at all, the preferred way is returned at once.
                for (int i = 0; i < buildings.Count && clear; i++)
                {
                    clear = DistanceToTrunk(tree, dir, length, buildings[i]) >= clearance;
                }
                if (clear)
                {
                    return dir;
                }
            }
            // Every one of the sixteen ways passes too close to some building.
            return null;
        }

        // How near a straight trunk from the foot of a tree comes to a box.
        public static float DistanceToTrunk(GroundPoint tree, GroundPoint dir, float length, GroundBox box)
        {
            // a is the foot and b the tip. Because dir is a unit vector from the callers here, b
            // lies exactly `length` away.
            float ax = tree.X, az = tree.Z;
            float bx = tree.X + dir.X * length, bz = tree.Z + dir.Z * length;
            // A segment that passes through the box is at distance 0. Otherwise the shortest gap
            // between a segment and a box lies either from one of the segment's ends to the box,
            // or from one of the box's corners to the segment. That is why six measures cover it.
            if (Crosses(ax, az, bx, bz, box))
            {
                return 0f;
            }
            return Math.Min(Math.Min(Math.Min(Math.Min(Math.Min(
                ToBox(ax, az, box), ToBox(bx, bz, box)),
                ToSegment(box.MinX, box.MinZ, ax, az, bx, bz)),
                ToSegment(box.MinX, box.MaxZ, ax, az, bx, bz)),
                ToSegment(box.MaxX, box.MinZ, ax, az, bx, bz)),
                ToSegment(box.MaxX, box.MaxZ, ax, az, bx, bz));
        }

        // Whether the segment from a to b passes through the box.
        private static bool Crosses(float ax, float az, float bx, float bz, GroundBox box)
        {
            // This is Liang–Barsky clipping: t0 to t1 is the part of the segment, as a fraction of
            // its length, still inside the box after each edge is applied.
            float t0 = 0f, t1 = 1f;
            float dx = bx - ax, dz = bz - az;
            return Clip(-dx, ax - box.MinX, ref t0, ref t1)
                && Clip(dx, box.MaxX - ax, ref t0, ref t1)
                && Clip(-dz, az - box.MinZ, ref t0, ref t1)
                && Clip(dz, box.MaxZ - az, ref t0, ref t1);
        }

        /// <summary>
        /// p is the signed step towards an edge and q the room left before it. With p zero the
        /// segment runs parallel to that edge, and it stays in only if q &gt;= 0. For example,
        /// going from x = -2 to x = 2 against MinX = -1 gives p = -4, q = -1 and t = 0.25, so the
        /// segment enters a quarter of the way along.
        /// </summary>
        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            if (p == 0f)
            {
                return q >= 0f;
            }
            float t = q / p;
            // A negative p means the segment enters across this edge, which raises t0. A positive
            // p means it leaves, which lowers t1. The test fails as soon as t0 would pass t1.
            if (p < 0f)
            {
                if (t > t1)
                {
                    return false;
                }
                if (t > t0)
                {
                    t0 = t;
                }
            }
            else
            {
                if (t < t0)
                {
                    return false;
                }
                if (t < t1)
                {
                    t1 = t;
                }
            }
            return true;
        }

        // How far a point lies from a box; zero inside it.
        private static float ToBox(float x, float z, GroundBox box)
        {
            // The gap outside the box along each axis, zero within its span. For a box from 0 to 2
            // and x = 5, outX is 3.
            float outX = Math.Max(0f, Math.Max(box.MinX - x, x - box.MaxX));
            float outZ = Math.Max(0f, Math.Max(box.MinZ - z, z - box.MaxZ));
            return (float)Math.Sqrt(outX * outX + outZ * outZ);
        }

        // How far a point lies from the segment from a to b.
        private static float ToSegment(float px, float pz, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float lengthSquared = dx * dx + dz * dz;
            // The foot of the perpendicular is clamped to the segment's ends. A zero-length
            // segment measures from a.
            float t = lengthSquared > 0f
                ? Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (pz - az) * dz) / lengthSquared))
                : 0f;
            float offX = px - (ax + dx * t), offZ = pz - (az + dz * t);
            return (float)Math.Sqrt(offX * offX + offZ * offZ);
        }

        // Which way to put a tree down clear of pieces and of the footprints to keep clear, and
        // where possible of the trees still standing. In a wood the clearance from a piece widens
        // along the trunk.
        public static GroundPoint? ChooseDirection(
            GroundPoint tree, IReadOnlyList<GroundBox> pieces, IReadOnlyList<Footprint> keepClear, GroundPoint preferred,
            float length, float clearance, IReadOnlyList<GroundPoint> standingTrees = null, bool inWood = false)
            => ClearOfTreesFirst(tree, preferred, length, standingTrees,
                dir => pieces.All(p => inWood
                        ? ClearOfWideningTrunk(tree, dir, length, p, clearance)
                        : DistanceToTrunk(tree, dir, length, p) >= clearance)
                    && ClearOfAll(tree, dir, length, keepClear, clearance));

        /// <summary>
        /// Takes buildings as points, made into zero-size boxes, and never uses the widening wood
        /// clearance.
        /// </summary>
        public static GroundPoint? ChooseDirection(
            GroundPoint tree, IReadOnlyList<GroundPoint> buildings, IReadOnlyList<Footprint> keepClear, GroundPoint preferred,
            float length, float clearance, IReadOnlyList<GroundPoint> standingTrees = null)
            => ChooseDirection(tree, buildings.Select(GroundBox.At).ToList(), keepClear, preferred, length, clearance, standingTrees, false);

        // Whether a trunk coming down along `dir` leaves room for every standing tree.
        public static bool MissesTrees(GroundPoint tree, GroundPoint dir, float length, IReadOnlyList<GroundPoint> standingTrees)
            => standingTrees == null || standingTrees.All(t => ClearOfStrayingTrunk(tree, dir, length, t));

        /// <summary>
        /// Room exactly zero still counts as missing the tree.
        /// </summary>
        private static bool ClearOfStrayingTrunk(GroundPoint tree, GroundPoint dir, float length, GroundPoint other)
            => Room(tree, dir, length, other) >= 0f;

        // The first clear way that misses every standing tree with room to spare; failing that,
        // the first whose trunk keeps TreeClearance from them; failing that, the clear way that
        // hits the fewest, the most room breaking a tie. null when no way is clear.
        private static GroundPoint? ClearOfTreesFirst(
            GroundPoint tree, GroundPoint preferred, float length, IReadOnlyList<GroundPoint> standingTrees,
            Func<GroundPoint, bool> clear)
        {
            // With no trees to spare, the first way the caller's test accepts wins.
            if (standingTrees == null || standingTrees.Count == 0)
            {
                return FirstClear(preferred, clear);
            }
            // First tier: the way must pass the caller's test and keep room from every standing
            // tree along the straying trunk.
            GroundPoint? missesAll = FirstClear(preferred, dir => clear(dir) && MissesTrees(tree, dir, length, standingTrees));
            if (missesAll.HasValue)
            {
                return missesAll;
            }
            // Second tier: the way need only keep the fixed TreeClearance from each tree as a
            // point, without the widening.
            GroundPoint? trunkMisses = FirstClear(preferred, dir => clear(dir)
                && standingTrees.All(t => ClearOfTrunk(tree, dir, length, GroundBox.At(t), TreeClearance)));
            if (trunkMisses.HasValue)
            {
                return trunkMisses;
            }
            // Third tier: a score over every acceptable way. The strict comparisons keep the way
            // nearest the preferred one on an exact tie.
            GroundPoint? best = null;
            int fewestHit = int.MaxValue;
            float bestRoom = float.MinValue;
            foreach (GroundPoint dir in Ways(preferred))
            {
                if (!clear(dir))
                {
                    continue;
                }
                int hit = standingTrees.Count(t => !ClearOfTrunk(tree, dir, length, GroundBox.At(t), TreeClearance));
                // Room is the tightest tree's room, so the way whose worst neighbour fares best
                // wins among equal hit counts.
                float room = standingTrees.Select(t => Room(tree, dir, length, t)).DefaultIfEmpty(float.MaxValue).Min();
                if (hit < fewestHit || hit == fewestHit && room > bestRoom)
                {
                    best = dir;
                    fewestHit = hit;
                    bestRoom = room;
                }
            }
            // null only when the caller's test rejects all sixteen ways.
            return best;
        }

        // How much room a trunk coming down along `dir` leaves another tree: its distance from the
        // trunk less a clearance that widens by TreeStraySlope past TreeClearance. Below zero the
        // trunk hits it.
        private static float Room(GroundPoint tree, GroundPoint dir, float length, GroundPoint other)
        {
            float dx = other.X - tree.X, dz = other.Z - tree.Z;
            float apart = (float)Math.Sqrt(dx * dx + dz * dz);
            // A tree farther from the foot than the trunk's length plus TreeClearance can never be
            // reached, so its room is unlimited.
            if (apart > length + TreeClearance)
            {
                return float.MaxValue;
            }
            // along is how far down the trunk the other tree sits, clamped to the trunk. A tree
            // within TreeClearance of the foot is judged at TreeClearance along, not at the foot.
            // For example, with dir east, length 10 and the other tree at (4, 3): along is 4 and
            // the offset is 3, while the need is 2.5 + 0.364 × 1.5 ≈ 3.046. The room is about
            // -0.046, so that tree is hit.
            float along = Math.Min(length, Math.Max(apart < TreeClearance ? TreeClearance : 0f, dx * dir.X + dz * dir.Z));
            float offX = dx - dir.X * along, offZ = dz - dir.Z * along;
            return (float)Math.Sqrt(offX * offX + offZ * offZ)
                - (TreeClearance + TreeStraySlope * Math.Max(0f, along - TreeClearance));
        }

        // Whether a trunk keeps `clearance` from a footprint, which may be turned: the trunk is
        // brought into the footprint's own frame and tested against its box.
        public static bool ClearOf(GroundPoint tree, GroundPoint dir, float length, Footprint area, float clearance)
        {
            // The foot is taken relative to the footprint's centre, and both it and the direction
            // are turned back by the inverse rotation. The footprint then becomes an axis-aligned
            // box from -Half to +Half on each axis.
            Quat back = area.Rotation.Inverse;
            Vec3 origin = back.Rotate(new Vec3(tree.X - area.Centre.X, 0f, tree.Z - area.Centre.Z));
            Vec3 direction = back.Rotate(new Vec3(dir.X, 0f, dir.Z));
            return ClearOfTrunk(
                new GroundPoint(origin.X, origin.Z),
                new GroundPoint(direction.X, direction.Z),
                length,
                new GroundBox(-area.HalfX, -area.HalfZ, area.HalfX, area.HalfZ),
                clearance);
        }

        // Whether a trunk keeps clear of every footprint.
        private static bool ClearOfAll(GroundPoint tree, GroundPoint dir, float length, IReadOnlyList<Footprint> areas, float clearance)
        {
            // A null list means nothing to keep clear. Null entries in the list are skipped.
            if (areas == null)
            {
                return true;
            }
            foreach (Footprint area in areas)
            {
                if (area != null && !ClearOf(tree, dir, length, area, clearance))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first way, in Ways order, that the test accepts, or null if none is
        /// accepted.
        /// </summary>
        private static GroundPoint? FirstClear(GroundPoint preferred, Func<GroundPoint, bool> clear)
        {
            foreach (GroundPoint dir in Ways(preferred))
            {
                if (clear(dir))
                {
                    return dir;
                }
            }
            return null;
        }

        /// <summary>
        /// The same ordering as the sixteen-way loop in ChooseDirection, yielded as unit vectors.
        /// </summary>
        private static IEnumerable<GroundPoint> Ways(GroundPoint preferred)
        {
            double preferredAngle = preferred.X != 0f || preferred.Z != 0f
                ? Math.Atan2(preferred.Z, preferred.X)
                : 0d;
            return Enumerable.Range(0, Directions)
                .Select(i => preferredAngle + (double)i * 2 * Math.PI / Directions)
                .OrderBy(a => Math.Abs(Math.IEEERemainder(a - preferredAngle, 2 * Math.PI)))
                .Select(a => new GroundPoint((float)Math.Cos(a), (float)Math.Sin(a)));
        }

        // The clearance from a piece when the trunk widens as it falls: besides ClearOfTrunk, every
        // half metre along the trunk keeps a clearance growing by TreeStraySlope, up to
        // PieceClearanceMost.
        private static bool ClearOfWideningTrunk(
            GroundPoint tree, GroundPoint dir, float length, GroundBox piece, float clearance)
        {
            // The plain clearance must hold first. The widening only adds more room to that.
            if (!ClearOfTrunk(tree, dir, length, piece, clearance))
            {
                return false;
            }
            // A trunk already PieceClearanceMost away can never fall short of the capped need.
            if (DistanceToTrunk(tree, dir, length, piece) >= PieceClearanceMost)
            {
                return true;
            }
            // The widening starts at TreeClearance along the trunk when the tree stands clear of the
            // piece, and at `clearance` along it when it stands nearer.
            float travelFrom = ToBox(tree.X, tree.Z, piece) >= clearance ? TreeClearance : clearance;
            // The trunk is sampled every half metre. For example, with clearance 2 and travelFrom
            // 2.5, the need is 2 at 2.5 m and about 2.91 at 5 m. It reaches the cap of 6 about 11
            // m past travelFrom.
            for (float along = travelFrom; along <= length; along += 0.5f)
            {
                float need = Math.Min(PieceClearanceMost, clearance + TreeStraySlope * (along - travelFrom));
                if (ToBox(tree.X + dir.X * along, tree.Z + dir.Z * along, piece) < need)
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a trunk keeps `clearance` from a piece. A tree standing nearer than that to the
        // piece is judged only from `clearance` along its trunk.
        private static bool ClearOfTrunk(GroundPoint tree, GroundPoint dir, float length, GroundBox piece, float clearance)
        {
            // A foot already clear of the piece has its whole trunk tested.
            if (ToBox(tree.X, tree.Z, piece) >= clearance)
            {
                return DistanceToTrunk(tree, dir, length, piece) >= clearance;
            }
            // A foot inside the clearance with a trunk no longer than the clearance is counted
            // clear, because no part of the trunk is left to test.
            if (clearance >= length)
            {
                return true;
            }
            // The first `clearance` metres are skipped. With clearance 2 and length 8, only the
            // stretch from 2 m to 8 m is tested.
            return DistanceToTrunk(
                new GroundPoint(tree.X + dir.X * clearance, tree.Z + dir.Z * clearance),
                dir, length - clearance, piece) >= clearance;
        }
    }
}
