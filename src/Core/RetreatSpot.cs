/*
 * Computes a retreat point on the ground plane (X and Z) for a settler. FromFall steps diagonally
 * back and to the side of a falling tree's line. OutOfPath moves the settler across the band swept
 * by a moving segment. Both rely on Unit, which reports a near-zero vector as no direction.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a settler steps when a tree goes over or something comes down a path: out of the way, to the side.
    /// </summary>
    public static class RetreatSpot
    {
        /// <summary>How far from the stump a settler steps away from a falling tree.</summary>
        public const float Distance = 4f;

        /// <summary>How far beyond a path's edge a settler steps out of it.</summary>
        public const float PathMargin = 1.5f;

        /// <summary>
        /// A spot <paramref name="distance"/> from the stump, to the settler's side of the fall line and back from
        /// it. With no fall direction, straight away from the stump.
        /// </summary>
        public static GroundPoint FromFall(GroundPoint stump, GroundPoint fallDir, GroundPoint settler, float distance)
        {
            // With no usable fall direction, the step goes straight from the stump towards the
            // settler. If the settler stands on the stump, it goes along +X.
            if (!Unit(fallDir.X, fallDir.Z, out var fx, out var fz))
            {
                if (!Unit(settler.X - stump.X, settler.Z - stump.Z, out var awayX, out var awayZ))
                {
                    awayX = 1f;
                    awayZ = 0f;
                }

                return new GroundPoint(stump.X + awayX * distance, stump.Z + awayZ * distance);
            }

            // Sideways from the fall line, on the settler's own side.
            var sideX = -fz;
            var sideZ = fx;
            if (sideX * (settler.X - stump.X) + sideZ * (settler.Z - stump.Z) < 0f)
            {
                sideX = -sideX;
                sideZ = -sideZ;
            }

            // Side and fall are perpendicular unit vectors, so their difference always has length
            // √2 and Unit cannot fail here. Example: fall (1,0) with the settler at z>0 gives step
            // (-0.707, 0.707), so a distance of 4 lands at about (-2.83, +2.83) from the stump.
            Unit(sideX - fx, sideZ - fz, out var stepX, out var stepZ);
            return new GroundPoint(stump.X + stepX * distance, stump.Z + stepZ * distance);
        }

        /// <summary>
        /// Where the settler steps to get out of the path swept by the segment from <paramref name="a"/> to
        /// <paramref name="b"/>, <paramref name="radius"/> wide, moving along <paramref name="motion"/>: to the
        /// nearer side, <paramref name="margin"/> beyond it. The settler stays put when already clear or behind it.
        /// </summary>
        public static GroundPoint OutOfPath(GroundPoint a, GroundPoint b, float radius, GroundPoint motion, GroundPoint settler, float margin)
        {
            // With no motion, nothing is swept, so the settler stays put.
            if (!Unit(motion.X, motion.Z, out var mx, out var mz))
            {
                return settler;
            }

            var alongA = mx * a.X + mz * a.Z;
            var alongB = mx * b.X + mz * b.Z;
            // Only the behind case is tested along the motion. A settler ahead of the segment is
            // still moved if it is inside the band.
            if (mx * settler.X + mz * settler.Z < Math.Min(alongA, alongB) - radius)
            {
                return settler;
            }

            var px = -mz;
            var pz = mx;
            var acrossA = px * a.X + pz * a.Z;
            var acrossB = px * b.X + pz * b.Z;
            var across = px * settler.X + pz * settler.Z;
            // low and high bound the swept band across the motion, widened by radius on each side.
            var low = Math.Min(acrossA, acrossB) - radius;
            var high = Math.Max(acrossA, acrossB) + radius;
            if (across <= low || across >= high)
            {
                return settler;
            }

            // The settler moves to whichever band edge is nearer, plus margin, and ties go to the
            // low side. Example: motion (1,0), a=(0,-1), b=(0,1), radius 0.5 gives a band from
            // -1.5 to 1.5. A settler at across 0.5 is nearer high, so it shifts by 2.5 to across
            // 3.0 when margin is 1.
            var shift = (across - low <= high - across ? low - margin : high + margin) - across;
            return new GroundPoint(settler.X + px * shift, settler.Z + pz * shift);
        }

        private static bool Unit(float x, float z, out float ux, out float uz)
        {
            var length = (float)Math.Sqrt(x * x + z * z);
            // Vectors shorter than 0.0001 count as no direction and leave zeros in the outputs.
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
