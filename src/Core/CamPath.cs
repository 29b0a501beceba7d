/*
 * Eases camera moves. Ease turns linear progress into a smooth curve, and Glide and Orbit use it
 * to move in a straight line or around a circle at the same pace.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// How far along a glide the camera has got, and where it is then. Kept beside <see cref="CamFollow"/>.
    /// </summary>
    public static class CamPath
    {
        /// <summary>A smooth ease of progress, clamped to 0..1.</summary>
        public static float Ease(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // This is the smoothstep curve 3t²−2t³, which starts and ends with zero slope. For
            // example, t 0.25 gives 0.15625 and t 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        public static Vec3 Glide(Vec3 from, Vec3 to, float t)
        {
            return from + (to - from) * Ease(t);
        }

        /// <summary>
        /// A point on a circle of the given radius and height, eased from one bearing to another.
        /// </summary>
        public static Vec3 Orbit(float radius, float height, float fromDegrees, float toDegrees, float t)
        {
            // The bearing is eased, not the position, so the camera keeps its radius and height
            // all along the arc. Here x uses sine and z uses cosine, as in CamFollow.Offset.
            double radians = (fromDegrees + (toDegrees - fromDegrees) * Ease(t)) * System.Math.PI / 180d;
            return new Vec3((float)(System.Math.Sin(radians) * radius), height, (float)(System.Math.Cos(radians) * radius));
        }
    }
}
