/*
 * Matches a sign's position to the door it stands at. Each door is tested against a band of height
 * and a circle of horizontal distance around its middle, and the closest door that passes both is
 * kept. Doors that are null or have no building id are passed over, and exact ties go to the lower
 * building id.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>One door: the middle of the doorway at ground height, the height of the piece,
    /// and the building it belongs to.</summary>
    public sealed class DoorSpot
    {
        public string HutId;
        public Vec3 Middle;
        public float Height;
    }

    /// <summary>
    /// Which door's building a sign speaks for: the nearest door whose height band and sideways
    /// reach hold the sign.
    /// </summary>
    public static class DoorSignSpot
    {
        /// <summary>How far sideways a sign can be from a door's middle and still speak for it.</summary>
        public const float Reach = 2f;

        /// <summary>How far below a door's middle a sign may sit.</summary>
        public const float Below = 0.5f;

        /// <summary>How far above the top of a door a sign may sit.</summary>
        public const float Above = 1f;

        /// <summary>The building's id of the door the sign speaks for, or null when no door is near
        /// enough: the closest middle sideways first, ties broken by building id, so the outcome
        /// does not depend on the order of the doors.</summary>
        public static string Nearest(Vec3 sign, IReadOnlyList<DoorSpot> doors)
        {
            if (doors == null)
            {
                return null;
            }

            string best = null;
            var bestDist = float.MaxValue;
            foreach (var d in doors)
            {
                if (d == null || string.IsNullOrEmpty(d.HutId))
                {
                    continue;
                }

                var dy = sign.Y - d.Middle.Y;
                // A sign may sit anywhere from 0.5 below the door's middle to 1 above its top. For
                // a door 3 high, a sign 3.8 above the middle passes and one 4.1 above does not.
                if (dy < -Below || dy > d.Height + Above)
                {
                    continue;
                }

                var dx = sign.X - d.Middle.X;
                var dz = sign.Z - d.Middle.Z;
                // Distance is measured in the X-Z plane only, so a sign's height inside the band
                // never makes one door nearer than another.
                var dist = (float)Math.Sqrt(dx * dx + dz * dz);
                if (dist > Reach)
                {
                    continue;
                }

                // Distances within 0.0001 count as equal, and then the ordinally smaller id wins.
                // The first door that passes always takes the first branch, since bestDist starts
                // at float.MaxValue.
                if (dist < bestDist - 0.0001f ||
                    (Math.Abs(dist - bestDist) <= 0.0001f && string.CompareOrdinal(d.HutId, best) < 0))
                {
                    best = d.HutId;
                    bestDist = dist;
                }
            }

            return best;
        }
    }
}
