using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Whether a piece of ground is good enough to build a hut on: dry, level,
    // and away from other colonies.
    public static class FlatSpot
    {
        // How far apart the highest and lowest ground point of a floor may be.
        public const float MaxSpread = 2.5f;

        // How far above the water the lowest ground point must be.
        public const float DryMargin = 1f;
        public const float MinColonyDistance = 50f;

        public struct Verdict
        {
            public bool Good;
            public float Spread;
            public string Reason;
        }

        // heights: one reading per sample point of the floor.
        public static Verdict Judge(IReadOnlyList<float> heights, float waterLevel, float nearestColony)
        {
            if (heights == null || heights.Count == 0)
                return new Verdict { Reason = "no ground samples" };

            var lowest = heights.Min();
            var spread = heights.Max() - lowest;
            // Only the first failing check is reported, in the order water, then unevenness, then
            // nearby colony.
            var reason =
                lowest < waterLevel + DryMargin
                    ? string.Format("too close to the water (lowest ground {0:0.0}, water at {1:0.0})",
                        lowest, waterLevel)
                    : spread > MaxSpread
                        ? string.Format("uneven ({0:0.0} m between highest and lowest)", spread)
                        : nearestColony < MinColonyDistance
                            ? string.Format("a colony {0:0} m away", nearestColony)
                            : "";

            // Spread is filled in even when the spot is rejected.
            return new Verdict { Good = reason.Length == 0, Spread = spread, Reason = reason };
        }

        // Places to try, ring by ring around the centre, nearest ring first.
        public static IEnumerable<Vec3> Candidates(Vec3 centre, float step, int rings)
        {
            // Ring r is the outline of a square of side 2r+1 steps, 8r points; the centre itself
            // is never yielded.
            for (var r = 1; r <= rings; r++)
            {
                for (var i = -r; i <= r; i++)
                {
                    // The top and bottom rows take the corners, so the side columns below skip
                    // them.
                    yield return new Vec3(centre.X + i * step, centre.Y, centre.Z - r * step);
                    yield return new Vec3(centre.X + i * step, centre.Y, centre.Z + r * step);
                }
                for (var i = -r + 1; i <= r - 1; i++)
                {
                    yield return new Vec3(centre.X - r * step, centre.Y, centre.Z + i * step);
                    yield return new Vec3(centre.X + r * step, centre.Y, centre.Z + i * step);
                }
            }
        }
    }
}
