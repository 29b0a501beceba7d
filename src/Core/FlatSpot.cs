/*
 * Judges a candidate site from sampled ground heights, the water level and the distance to the
 * nearest colony, and generates candidate centres in square rings around a point. Judge applies
 * the water, spread and colony limits. JudgeLoose leaves out the spread test, so the wider bound
 * is asked of LooseSpotFits separately. Within takes Candidates' rings, drops points beyond a
 * distance and returns the rest nearest first; OnGrid snaps a point to a grid of the same kind of
 * step.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // Where a flat site will be chosen, and whether the ground at a candidate is good enough: a
    // spot under water or too near it is out, one whose ground differs in height too much is
    // out, one too near any colony is out, and among those left the nearest is taken.
    //
    // The judging is given the ground's own heights (nothing here reads the terrain), so it is
    // testable with none.
    public static class FlatSpot
    {
        // How far the ground may vary over a site's footprint and still be called level.
        public const float MaxSpread = 2.5f;

        // How far above the water a site's lowest ground must be.
        public const float DryMargin = 1f;

        // Least distance from any colony a spot is acceptable at.
        public const float MinColonyDistance = 50f;

        // The bound on the spread of a loosely judged site (see LooseSpotFits).
        public const float MaxLooseSpread = 10f;

        // A site's reading: whether it is good, how far its ground varies, and why it was refused.
        public struct Verdict
        {
            /// <summary>
            /// Good is true exactly when Reason is empty.
            /// </summary>
            public bool Good;
            public float Spread;
            public string Reason;
        }

        public static Verdict Judge(IReadOnlyList<float> heights, float waterLevel, float nearestColony)
        {
            // With no samples, Good is false and Spread is 0.
            if (heights == null || heights.Count == 0)
            {
                return new Verdict { Reason = "no ground samples" };
            }

            float low = heights.Min();
            // Spread is filled even when the site is refused.
            float spread = heights.Max() - low;
            // The tests run in the order water, spread, colony, and only the first failure is
            // reported. With heights 10, 11 and 13 and water at 8, the lowest (10) clears 9, but
            // the spread of 3 exceeds 2.5, so the site is uneven. The numbers are formatted in the
            // current culture.
            string refusal = low < waterLevel + DryMargin
                ? $"too close to the water (lowest ground {low:0.0}, water at {waterLevel:0.0})"
                : spread > MaxSpread
                    ? $"uneven ({spread:0.0} m between highest and lowest)"
                    : nearestColony < MinColonyDistance
                        ? $"a colony {nearestColony:0} m away"
                : "";
            return new Verdict { Good = refusal.Length == 0, Spread = spread, Reason = refusal };
        }

        // The same without the spread bound: dryness and no colony too near. Whether the spread
        // fits is asked apart (LooseSpotFits).
        public static Verdict JudgeLoose(IReadOnlyList<float> heights, float waterLevel, float nearestColony)
        {
            if (heights == null || heights.Count == 0)
            {
                return new Verdict { Reason = "no ground samples" };
            }

            float low = heights.Min();
            float spread = heights.Max() - low;
            // These are the same tests without the spread step: a spread of 6 passes here and then
            // passes LooseSpotFits, while 12 passes here but fails it.
            string refusal = low < waterLevel + DryMargin
                ? $"too close to the water (lowest ground {low:0.0}, water at {waterLevel:0.0})"
                : nearestColony < MinColonyDistance
                    ? $"a colony {nearestColony:0} m away"
                : "";
            return new Verdict { Good = refusal.Length == 0, Spread = spread, Reason = refusal };
        }

        public static bool LooseSpotFits(float spread)
        {
            // The bound is inclusive, so a spread of exactly 10 fits.
            return spread <= MaxLooseSpread;
        }

        // Candidate centres within `within` horizontal metres of `centre`, the centre itself
        // included, nearest first.
        public static IEnumerable<Vec3> Within(Vec3 centre, float step, float within)
        {
            var all = new List<Vec3> { centre };
            // Rings run to floor(within / step). With within 10 and step 4, that is 2 rings
            // reaching 8 m along each axis, and the square's corners at about 11.3 m are then
            // dropped by the distance test. The extra 0.001 keeps points lying exactly at within
            // despite float error.
            all.AddRange(Candidates(centre, step, (int)Math.Floor(within / step)));
            // OrderBy is stable, so points at equal distance keep ring order; Y never takes part
            // in the distance.
            return all.Where(v => Distance(v, centre) <= within + 0.001f).OrderBy(v => Distance(v, centre)).ToList();
        }

        private static float Distance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // A point snapped to the grid of the given step (unchanged for a step of nothing or less).
        public static Vec3 OnGrid(Vec3 at, float step)
        {
            // Math.Round sends halves to the even number: x 6 with step 4 is 1.5, giving 8, and x
            // 2 is 0.5, giving 0. Y is kept.
            return step <= 0f
                ? at
                : new Vec3(
                    (float)Math.Round(at.X / step) * step,
                    at.Y,
                    (float)Math.Round(at.Z / step) * step);
        }

        // Candidate centres in concentric square rings of the given step around the centre,
        // nearest ring first.
        public static IEnumerable<Vec3> Candidates(Vec3 centre, float step, int rings)
        {
            // Ring r yields 8r points: the near and far rows with their corners, 2(2r + 1), then
            // the two sides without corners, 2(2r − 1). Points are made one at a time as they are
            // enumerated and keep the centre's Y.
            for (int r = 1; r <= rings; r++)
            {
                for (int i = -r; i <= r; i++)
                {
                    yield return new Vec3(centre.X + i * step, centre.Y, centre.Z - r * step);
                    yield return new Vec3(centre.X + i * step, centre.Y, centre.Z + r * step);
                }

                for (int i = -r + 1; i <= r - 1; i++)
                {
                    yield return new Vec3(centre.X - r * step, centre.Y, centre.Z + i * step);
                    yield return new Vec3(centre.X + r * step, centre.Y, centre.Z + i * step);
                }
            }
        }
    }
}
