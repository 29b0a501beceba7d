using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // A rectangle, possibly turned, standing on the ground: where a building sits and
    // how big it is, for the whole house at once. It knows nothing about the game, so
    // its corners and its overlaps can be checked from the command line.
    public sealed class Footprint
    {
        public Footprint(Vec3 centre, Quat rotation, float halfX, float halfZ)
        {
            Centre = centre;
            // Kept normalized so Inverse and Rotate act as a pure turn.
            Rotation = rotation.Normalized;
            HalfX = halfX;
            HalfZ = halfZ;
        }

        public Vec3 Centre { get; }
        public Quat Rotation { get; }
        public float HalfX { get; }
        public float HalfZ { get; }

        // The smallest footprint that covers every point, with a margin around it,
        // along whatever way the footprint is turned, so it stays tight across the
        // building rather than growing with a lean.
        public static Footprint Around(IReadOnlyList<Vec3> points, Vec3 centre, Quat rotation, float margin)
        {
            Quat inv = rotation.Normalized.Inverse;
            float minX = 0, maxX = 0, minZ = 0, maxZ = 0;
            // Until the first point is seen; with no points the box is centred on centre with only
            // the margin as half-sizes.
            bool first = false;
            foreach (var point in points)
            {
                // Points are taken into the footprint's own axes so the box is measured along
                // them.
                Vec3 local = inv.Rotate(point - centre);
                if (!first)
                {
                    minX = maxX = local.X;
                    minZ = maxZ = local.Z;
                    first = true;
                    continue;
                }
                minX = Math.Min(minX, local.X); maxX = Math.Max(maxX, local.X);
                minZ = Math.Min(minZ, local.Z); maxZ = Math.Max(maxZ, local.Z);
            }
            // Centre the box on its extremes while still turned with the pieces themselves.
            var mid = new Vec3((minX + maxX) / 2f, 0f, (minZ + maxZ) / 2f);
            // The box centre is turned back into the world from the middle of the extremes, which
            // need not be the given centre.
            return new Footprint(
                centre + rotation.Normalized.Rotate(mid),
                rotation,
                (maxX - minX) / 2f + margin,
                (maxZ - minZ) / 2f + margin);
        }

        // Is a point within the footprint, judged from the footprint's own axes.
        public bool Contains(Vec3 point)
        {
            Vec3 local = Rotation.Inverse.Rotate(point - Centre);
            return Math.Abs(local.X) <= HalfX && Math.Abs(local.Z) <= HalfZ;
        }

        // Where a point along the footprint's own axes stands, in the world.
        public Vec3 ToWorld(float localX, float localZ)
        {
            return Centre + Rotation.Rotate(new Vec3(localX, 0f, localZ));
        }

        // Its four corners at ground level, in order round the edge.
        public Vec3[] Corners()
        {
            return new[]
            {
                ToWorld(-HalfX, -HalfZ), ToWorld(HalfX, -HalfZ),
                ToWorld(HalfX, HalfZ), ToWorld(-HalfX, HalfZ)
            };
        }

        // The same footprint wider by a margin, for checking a second building against it.
        public Footprint Grow(float margin)
        {
            return new Footprint(Centre, Rotation, HalfX + margin, HalfZ + margin);
        }

        // An even grid of points across it, edge to edge, at most `spacing` apart.
        public List<Vec3> GridPoints(float spacing)
        {
            // Spacing is held at 0.5 or more so a zero or negative one cannot make endless points.
            spacing = Math.Max(0.5f, spacing);
            int nx = Math.Max(1, (int)Math.Ceiling(2f * HalfX / spacing));
            int nz = Math.Max(1, (int)Math.Ceiling(2f * HalfZ / spacing));
            // Both edges are included: nx steps give nx + 1 points along X.
            var points = new List<Vec3>((nx + 1) * (nz + 1));
            for (int x = 0; x <= nx; x++)
                for (int z = 0; z <= nz; z++)
                    points.Add(ToWorld(-HalfX + 2f * HalfX * x / nx, -HalfZ + 2f * HalfZ * z / nz));
            return points;
        }

        // Whether another footprint overlaps this one, projected far enough apart to
        // separate on either of the four axes of the two together (the separating axis
        // theorem for two boxes). Each measured against the other's own half-extent there,
        // not against its half-span along a world axis the way width and depth are.
        public bool Overlaps(Footprint other)
        {
            // Height is dropped; only the ground plan is compared.
            Vec3 between = (other.Centre - Centre).Flat;
            foreach (var axis in new[] { Axis(1, 0), Axis(0, 1), other.Axis(1, 0), other.Axis(0, 1) })
                if (Math.Abs(Vec3.Dot(between, axis)) > Reach(axis) + other.Reach(axis)) return false;
            return true;
        }

        Vec3 Axis(float x, float z)
        {
            return Rotation.Rotate(new Vec3(x, 0f, z)).Flat.Normalized;
        }

        // The distance from this footprint's centre to its own edge, measured across the
        // given horizontal axis.
        float Reach(Vec3 axis)
        {
            return HalfX * Math.Abs(Vec3.Dot(Axis(1, 0), axis))
                 + HalfZ * Math.Abs(Vec3.Dot(Axis(0, 1), axis));
        }
    }
}
