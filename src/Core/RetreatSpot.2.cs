using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a settler goes when the tree it was cutting falls: off to the side of the
    /// fall, or out of the path something moving sweeps.
    /// </summary>
    public static class RetreatSpot
    {
        public const float Distance = 4f;
        public const float PathMargin = 1.5f;

        /// <summary>
        /// Where to move the settler so it is clear of the band of the given radius that
        /// runs from <paramref name="a"/> to <paramref name="b"/> along <paramref name="motion"/>.
        /// The settler's own spot when it is already clear or behind the band.
        /// </summary>
        public static GroundPoint OutOfPath(GroundPoint a, GroundPoint b, float radius, GroundPoint motion,
            GroundPoint settler, float margin)
        {
            float x;
            float z;
            // Without motion there is no band to leave.
            if (!Unit(motion.X, motion.Z, out x, out z))
            {
                return settler;
            }
            // Positions along the motion; a settler behind both ends by more than the radius is
            // left alone.
            float runA = x * a.X + z * a.Z;
            float runB = x * b.X + z * b.Z;
            if (x * settler.X + z * settler.Z < Math.Min(runA, runB) - radius)
            {
                return settler;
            }
            // The motion turned a quarter turn, to measure sideways across the band.
            float px = -z;
            float pz = x;
            float sideA = px * a.X + pz * a.Z;
            float sideB = px * b.X + pz * b.Z;
            float heldAt = px * settler.X + pz * settler.Z;
            float low = Math.Min(sideA, sideB) - radius;
            float high = Math.Max(sideA, sideB) + radius;
            if (heldAt <= low || heldAt >= high)
            {
                return settler;
            }
            // Moves to whichever edge is nearer, plus the margin: with edges at 0 and 4 and the
            // settler at 1, it moves to -margin.
            float shift = (heldAt - low <= high - heldAt ? low - margin : high + margin) - heldAt;
            return new GroundPoint(settler.X + px * shift, settler.Z + pz * shift);
        }

        /// <summary>
        /// The point to head to, given where the stump stood, the way the tree falls, where
        /// the settler was standing, and how far to go.  Without a fall direction it is
        /// straight away from the stump.
        /// </summary>
        public static GroundPoint FromFall(GroundPoint stump, GroundPoint fallDir,
            GroundPoint settler, float distance)
        {
            float x;
            float z;
            if (!Unit(fallDir.X, fallDir.Z, out x, out z))
            {
                float awayX;
                float awayZ;
                if (!Unit(settler.X - stump.X, settler.Z - stump.Z, out awayX, out awayZ))
                {
                    // Settler standing on the stump: any direction will do, so along X.
                    awayX = 1f;
                    awayZ = 0f;
                }
                return new GroundPoint(stump.X + awayX * distance, stump.Z + awayZ * distance);
            }
            // The side at right angles to the fall that the settler is on, so it stays
            // on its own side of the tree.
            float turnX = -z;
            float turnZ = x;
            if (turnX * (settler.X - stump.X) + turnZ * (settler.Z - stump.Z) < 0f)
            {
                turnX = -turnX;
                turnZ = -turnZ;
            }
            // Away from the fall as well as to the side.
            Unit(turnX - x, turnZ - z, out x, out z);
            return new GroundPoint(stump.X + x * distance, stump.Z + z * distance);
        }

        /// <summary>
        /// The direction of (x, z) with length one; false when it is too short to have one.
        /// </summary>
        private static bool Unit(float x, float z, out float ux, out float uz)
        {
            float length = (float)Math.Sqrt(x * x + z * z);
            if (length < 0.0001f)
            {
                ux = uz = 0f;
                return false;
            }
            ux = x / length;
            uz = z / length;
            return true;
        }
    }
}
