using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    public struct FireRing
    {
        public readonly float X;
        public readonly float Z;
        public readonly float Radius;

        public FireRing(float x, float z, float radius)
        {
            X = x;
            Z = z;
            Radius = radius;
        }
    }

    /// <summary>
    /// Keeping a settler away from fires: standing in a fire hurts whatever stands on it,
    /// so a settler is never put down where a fire burns.
    /// </summary>
    public static class RescueSpot
    {
        // Kept beyond a fire's radius, so a spot is never chosen only just clear of it.
        public const float FireMargin = 1.5f;

        /// <summary>
        /// Whether a spot is farther than each fire's radius plus the margin from its centre.
        /// True when nothing says where fires are.
        /// </summary>
        public static bool ClearOfFires(float x, float z, IEnumerable<FireRing> fires)
        {
            if (fires == null)
            {
                return true;
            }
            foreach (FireRing fire in fires)
            {
                float dx = x - fire.X;
                float dz = z - fire.Z;
                // A negative radius counts as zero, so the margin always applies: radius 2 keeps
                // spots more than 3.5 away.
                if (Math.Sqrt(dx * dx + dz * dz) <= Math.Max(0f, fire.Radius) + FireMargin)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
