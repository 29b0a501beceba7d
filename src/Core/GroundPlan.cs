/*
 * Plans levelling of the ground under a building footprint, then prices and refunds the stone that
 * levelling needs. Plan splits the footprint into equal chunks that each fit inside one levelling
 * operation. It samples the ground in each chunk and emits a GroundOp for every chunk that must be
 * cut or filled, keeping each sample point, its fill and the sample area. Stone turns the ops'
 * total fill into a stone cost. After the work, Leftover re-reads the same sample points and
 * StoneBack turns the fill still missing into a refund. Range and Step give a capped sample grid
 * for the steepness check.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class GroundPlan
    {
        public const float OpRadius = 2.5f;

        public const float LevelRadius = 2.6f;

        public const float SampleStep = 1f;

        public const int MaxSamples = 900;

        public const float SmoothOutside = 1.5f;

        public const float SmoothSpacing = 3f;

        public static List<GroundOp> Plan(Footprint site, float target, System.Func<float, float, float> groundAt,
                                          System.Func<float, float, float, bool> keepOff = null,
                                          List<Vec3> unread = null)
        {
            List<GroundOp> ops = new List<GroundOp>();
            // A square whose half-diagonal is OpRadius has side OpRadius·√2 ≈ 3.54, so chunks no
            // wider than this have a diagonal of at most 5 and fit inside one op circle.
            float overlap = OpRadius * (float)System.Math.Sqrt(2.0);
            // For a footprint 10 wide (HalfX 5), 10 / 3.54 ≈ 2.83 rounds up to 3 columns of 3.33
            // each. A footprint of any size gets at least one column.
            int cols = System.Math.Max(1, (int)System.Math.Ceiling(2f * site.HalfX / overlap));
            int rows = System.Math.Max(1, (int)System.Math.Ceiling(2f * site.HalfZ / overlap));
            float chunkWidth = 2f * site.HalfX / cols;
            float chunkDepth = 2f * site.HalfZ / rows;
            // Half the chunk diagonal plus 0.05 is a radius that reaches every chunk corner. It
            // serves both as the op radius and as what keepOff is asked about. For 3.33 by 3.33
            // chunks it is 4.71 / 2 + 0.05 ≈ 2.41.
            float corner = (float)System.Math.Sqrt(chunkWidth * chunkWidth + chunkDepth * chunkDepth) / 2f + 0.05f;
            float step = Step(site);
            int sampleCols = System.Math.Max(1, (int)System.Math.Round(chunkWidth / step));
            int sampleRows = System.Math.Max(1, (int)System.Math.Round(chunkDepth / step));
            // Each sample stands for this much ground, so depth times area is that sample's fill
            // in cubic metres.
            float area = chunkWidth * chunkDepth / (sampleCols * sampleRows);
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    float localX = -site.HalfX + chunkWidth * (col + 0.5f);
                    float localZ = -site.HalfZ + chunkDepth * (row + 0.5f);
                    bool changes = false;
                    bool adds = false;
                    bool tooHigh = false;
                    float fill = 0f;
                    List<Vec3> centres = new List<Vec3>(sampleCols * sampleRows);
                    List<float> fills = new List<float>(sampleCols * sampleRows);
                    for (int sx = 0; sx < sampleCols; sx++)
                    {
                        for (int sz = 0; sz < sampleRows; sz++)
                        {
                            // Samples sit at the centres of equal cells inside the chunk.
                            float sampleX = localX - chunkWidth / 2f + chunkWidth * (sx + 0.5f) / sampleCols;
                            float sampleZ = localZ - chunkDepth / 2f + chunkDepth * (sz + 0.5f) / sampleRows;
                            Vec3 sample = site.ToWorld(sampleX, sampleZ);
                            float groundHere = groundAt(sample.X, sample.Z);
                            centres.Add(sample);
                            // Unreadable ground is reported through unread when given and counts
                            // as zero fill. centres and fills stay index-aligned, which Leftover
                            // relies on.
                            if (float.IsNaN(groundHere))
                            {
                                unread?.Add(sample);
                                fills.Add(0f);
                                continue;
                            }
                            // A gap above 0.1 means ground to cut away, and above 0.5 it also
                            // marks the op tooHigh. A gap below -0.1 is a hollow whose depth times
                            // area is added to fill. Gaps within ±0.1 change nothing. Example:
                            // ground 0.4 below target with area 1 adds 0.4.
                            float gap = groundHere - target;
                            if (gap > 0.1f) changes = true;
                            if (gap > 0.5f) tooHigh = true;
                            float cut = gap < -0.1f ? -gap * area : 0f;
                            if (cut > 0f) adds = true;
                            fill += cut;
                            fills.Add(cut);
                        }
                    }
                    // Chunks needing neither cut nor fill are dropped, as are chunks keepOff
                    // rejects at their centre with the corner radius.
                    if (!changes && !adds) continue;
                    Vec3 at = site.ToWorld(localX, localZ);
                    if (keepOff != null && keepOff(at.X, at.Z, corner)) continue;
                    ops.Add(new GroundOp(new Vec3(at.X, target, at.Z), corner, changes, adds, fill, tooHigh,
                                         centres, fills, area));
                }
            }
            return ops;
        }

        /// <summary>
        /// Any positive fill costs at least one stone, and the product is rounded up: fill 0.3 at 2
        /// per cubic metre gives ceiling(0.6) = 1. Zero or negative fill or rate costs nothing.
        /// </summary>
        public static int Stone(IEnumerable<GroundOp> ops, float stonePerCubicMetre)
        {
            float cubic = ops.Sum(o => o.Fill);
            if (cubic <= 0f || stonePerCubicMetre <= 0f) return 0;
            return System.Math.Max(1, (int)System.Math.Ceiling(cubic * stonePerCubicMetre));
        }

        /// <summary>
        /// Sums depth times SampleArea for each recorded sample whose ground is still more than 0.1
        /// below the op's target height. A sample that now reads NaN counts its whole planned fill
        /// as still missing.
        /// </summary>
        public static float Leftover(GroundOp op, System.Func<float, float, float> groundAt)
        {
            float left = 0f;
            for (int i = 0; i < op.Samples.Count; i++)
            {
                Vec3 at = op.Samples[i];
                float ground = groundAt(at.X, at.Z);
                if (float.IsNaN(ground))
                {
                    left += i < op.SampleFills.Count ? op.SampleFills[i] : 0f;
                    continue;
                }
                float gap = ground - op.Position.Y;
                if (gap >= -0.1f) continue;
                left += -gap * op.SampleArea;
            }
            return left;
        }

        /// <summary>
        /// Refunds the unfilled share of the stone paid, rounded down and never more than paid. The
        /// 0.0001 keeps a float a hair under a whole number from losing one stone. Example: paid
        /// 10, leftover 0.45 of fill 1.5 gives share 0.3 and floor(3.0001) = 3.
        /// </summary>
        public static int StoneBack(int paid, float leftover, float fill)
        {
            if (paid <= 0 || fill <= 0f || leftover <= 0f) return 0;
            float share = System.Math.Min(1f, leftover / fill);
            return System.Math.Min(paid, (int)System.Math.Floor(paid * share + 0.0001f));
        }

        /// <summary>
        /// True when the refund covers everything paid, meaning none of the fill took.
        /// </summary>
        public static bool RaiseFailed(int paid, int back) => paid > 0 && back >= paid;

        /// <summary>
        /// Samples cell centres on a grid no finer than Step. It uses floor, so cells are at least
        /// one step wide and there is always at least one sample.
        /// </summary>
        public static void Range(Footprint site, System.Func<float, float, float> groundAt,
                                 out float lowest, out float highest)
        {
            float step = Step(site);
            int cols = System.Math.Max(1, (int)System.Math.Floor(2f * site.HalfX / step));
            int rows = System.Math.Max(1, (int)System.Math.Floor(2f * site.HalfZ / step));
            lowest = float.MaxValue;
            highest = float.MinValue;
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    float localX = -site.HalfX + 2f * site.HalfX * (col + 0.5f) / cols;
                    float localZ = -site.HalfZ + 2f * site.HalfZ * (row + 0.5f) / rows;
                    Vec3 at = site.ToWorld(localX, localZ);
                    float ground = groundAt(at.X, at.Z);
                    if (float.IsNaN(ground)) continue;
                    lowest = System.Math.Min(lowest, ground);
                    highest = System.Math.Max(highest, ground);
                }
            }
        }

        /// <summary>
        /// Spots on a ring around the footprint grown by SmoothOutside on each side.
        /// </summary>
        public static List<Vec3> SmoothSpots(Footprint site, float spacing)
        {
            return StandSpots.Ring(site.Grow(SmoothOutside), 0f, spacing);
        }

        /// <summary>
        /// Widens the step so a large footprint yields about MaxSamples points: footprint area over
        /// 900, square-rooted, never below SampleStep. A 40 by 40 footprint gives √(1600 / 900) ≈
        /// 1.33.
        /// </summary>
        public static float Step(Footprint site)
        {
            float step = (float)System.Math.Sqrt(4f * site.HalfX * site.HalfZ / MaxSamples);
            return System.Math.Max(SampleStep, step);
        }
    }
}
