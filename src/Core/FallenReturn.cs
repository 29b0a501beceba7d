using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// An axis-aligned ground rectangle, in metres on the horizontal plane.
    /// Host-agnostic so the planner is testable without the game.
    /// </summary>
    public readonly struct GroundBox
    {
        /// <summary>
        /// A rectangle from two corners, whichever order they come in, so a
        /// corner calculation can never produce one turned inside out.
        /// </summary>
        public GroundBox(float minX, float minZ, float maxX, float maxZ)
        {
            // Min and max are taken per axis, so Min is never greater than Max.
            MinX = System.Math.Min(minX, maxX); MinZ = System.Math.Min(minZ, maxZ);
            MaxX = System.Math.Max(minX, maxX); MaxZ = System.Math.Max(minZ, maxZ);
        }

        public float MinX { get; }
        public float MinZ { get; }
        public float MaxX { get; }
        public float MaxZ { get; }

        public static GroundBox At(GroundPoint point) => new GroundBox(point.X, point.Z, point.X, point.Z);
    }

    /// <summary>A flat (y-ignored) position in metres.</summary>
    public readonly struct GroundPoint
    {
        public GroundPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public float X { get; }
        public float Z { get; }
    }

    /// <summary>
    /// Where a felled tree may lie, and whether colonists must leave a tree
    /// alone.
    /// </summary>
    public static class FallPlanner
    {
        const int Directions = 16;

        /// <summary>
        /// Whether a tree is off limits to colonists: one a player placed,
        /// unless it is due to come down anyway.
        /// </summary>
        public static bool MustMiss(bool placedByPlayer, bool dueToComeDown) => placedByPlayer && !dueToComeDown;

        /// <summary>
        /// The direction, among sixteen round the compass starting from the
        /// preferred one and tried in order of how far they turn from it,
        /// along which the laid trunk keeps the clearance from every
        /// building. Null when none does.
        /// </summary>
        public static GroundPoint? ChooseDirection(GroundPoint tree,
            IReadOnlyList<GroundPoint> buildings, GroundPoint preferred,
            float length, float clearance)
        {
            // A zero preferred vector has no angle; it falls back to the +X direction.
            var preferredAngle = preferred.X == 0f && preferred.Z == 0f
                ? 0d : System.Math.Atan2(preferred.Z, preferred.X);

            // Nearest turn first; stop at the first that clears every building.
            foreach (var angle in Enumerable.Range(0, Directions)
                .Select(i => preferredAngle + i * 2 * System.Math.PI / Directions)
                .OrderBy(a => System.Math.Abs(System.Math.IEEERemainder(a - preferredAngle, 2 * System.Math.PI))))
            {
                var dir = new GroundPoint(
                    (float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
                // With no buildings All is true, so the preferred direction is always taken.
                if (buildings.All(b => DistanceToTrunk(tree, dir, length, b) >= clearance))
                    return dir;
            }
            return null;
        }

        /// <summary>
        /// How close a building comes, on the ground, to the trunk once laid
        /// from the tree along the direction for its length.
        /// </summary>
        static float DistanceToTrunk(GroundPoint tree, GroundPoint dir,
            float length, GroundPoint building)
        {
            var dx = building.X - tree.X;
            var dz = building.Z - tree.Z;
            // The projection is clamped to the trunk's length, measuring to the nearest point on
            // the segment; a building behind the stump is measured from the stump.
            var along = System.Math.Max(0f, System.Math.Min(length, dx * dir.X + dz * dir.Z));
            var ex = dx - dir.X * along;
            var ez = dz - dir.Z * along;
            return (float)System.Math.Sqrt(ex * ex + ez * ez);
        }
    }
}
