using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// One spot of ground to change: dig a bump off, raise a hollow up, or both.
    public sealed class GroundOp
    {
        public Vec3 Position { get; }
        /// How far the change reaches around the point.
        public float Radius { get; }
        /// <summary>
        /// Set when any sample is over 0.1 above the target.
        /// </summary>
        public bool Dig { get; }
        /// Ground more than half a metre above the target.
        public bool DeepDig { get; }
        /// <summary>
        /// Set when any sample is over 0.1 below the target.
        /// </summary>
        public bool Raise { get; }
        /// <summary>
        /// Cubic metres to fill in this cell, summed from each low sample's depth times its share
        /// of area.
        /// </summary>
        public float Fill { get; }

        public GroundOp(Vec3 position, float radius, bool dig, bool raise, float fill, bool deepDig = false)
        {
            Position = position;
            Radius = radius;
            Dig = dig;
            Raise = raise;
            Fill = fill;
            DeepDig = deepDig;
        }
    }

    /// What it takes to make a site's ground a floor: across the whole
    /// footprint, digging off the high spots and filling in the low ones,
    /// spot by spot. Pure.
    public static class GroundPlan
    {
        /// How far one point acts.
        public const float OpRadius = 2.5f;
        /// <summary>
        /// Not read by the shown planning.
        /// </summary>
        public const float LevelRadius = 2.6f;
        public const float SampleStep = 1f;
        /// How many samples a site may have at all, so a very large one stays
        /// a careful few.
        public const int MaxSamples = 900;

        /// How far past a site's edge the smoothing rings go.
        public const float SmoothOutside = 1.5f;
        /// How far apart the smoothing circles are spaced by default.
        public const float SmoothSpacing = 3f;

        public static List<GroundOp> Plan(Footprint site, float target,
                                          Func<float, float, float> groundAt,
                                          Func<float, float, float, bool> keepOff = null)
        {
            var s_ops = new List<GroundOp>();
            // Cells a change of OpRadius covers, each changed from its middle.
            float s_opRadius = OpRadius * (float)Math.Sqrt(2);
            int s_cols = Math.Max(1, (int)Math.Ceiling(2 * site.HalfX / s_opRadius));
            int s_rows = Math.Max(1, (int)Math.Ceiling(2 * site.HalfZ / s_opRadius));
            // Cells split the footprint evenly. Example: half width 5 gives 10/3.54, rounded up to
            // 3 columns 3.33 wide.
            float s_ccw = 2 * site.HalfX / s_cols, s_rcw = 2 * site.HalfZ / s_rows;
            // A circle reaching every corner of the cell, plus a small margin so neighbours
            // overlap.
            float s_radius = (float)Math.Sqrt(s_ccw * s_ccw + s_rcw * s_rcw) / 2 + 0.05f;
            // Each cell is sampled across its whole area, not just its middle.
            float s_step = Step(site);
            int s_nx = Math.Max(1, (int)Math.Round(s_ccw / s_step));
            int s_nz = Math.Max(1, (int)Math.Round(s_rcw / s_step));
            // Area each sample stands for, so Fill is in cubic metres whatever the sample count.
            float s_share = s_ccw * s_rcw / (s_nx * s_nz);
            for (int s_cg = 0; s_cg < s_cols; s_cg++)
            for (int s_rg = 0; s_rg < s_rows; s_rg++)
            {
                float s_hx = -site.HalfX + s_ccw * (s_cg + 0.5f);
                float s_hz = -site.HalfZ + s_rcw * (s_rg + 0.5f);
                bool s_high = false, s_low = false, s_stepHigh = false;
                float s_short = 0;
                for (int s_i = 0; s_i < s_nx; s_i++)
                for (int s_j = 0; s_j < s_nz; s_j++)
                {
                    Vec3 s_p = site.ToWorld(s_hx - s_ccw / 2 + s_ccw * (s_i + 0.5f) / s_nx,
                                            s_hz - s_rcw / 2 + s_rcw * (s_j + 0.5f) / s_nz);
                    float s_drop = groundAt(s_p.X, s_p.Z) - target;
                    // Within 0.1 either way counts as level and needs no work.
                    if (s_drop > 0.1f) s_high = true;
                    if (s_drop > 0.5f) s_stepHigh = true;
                    if (s_drop < -0.1f) { s_low = true; s_short += -s_drop * s_share; }
                }
                if (!s_high && !s_low)
                    continue;
                Vec3 s_at = site.ToWorld(s_hx, s_hz);
                // Cells whose centre and reach the caller wants left alone are skipped whole.
                if (keepOff != null && keepOff(s_at.X, s_at.Z, s_radius))
                    continue;
                s_ops.Add(new GroundOp(new Vec3(s_at.X, target, s_at.Z), s_radius, s_high, s_low, s_short, s_stepHigh));
            }
            return s_ops;
        }

        /// How much stone filling a site's hollows takes, rounded up so any
        /// fill costs at least one.
        public static int Stone(IEnumerable<GroundOp> ops, float stonePerCubicMetre)
        {
            float s_metres = ops.Sum(o => o.Fill);
            if (s_metres <= 0f || stonePerCubicMetre <= 0f)
                return 0;
            // At least 1 stone when any fill is needed, so a small amount is never free.
            return Math.Max(1, (int)Math.Ceiling(s_metres * stonePerCubicMetre));
        }

        /// What the ground under a site spans, sampled at the site's step.
        public static void Range(Footprint site, Func<float, float, float> groundAt,
                                 out float lowest, out float highest)
        {
            float s_step = Step(site);
            // Floor rather than Ceiling here, so samples may sit a little wider apart than the
            // step.
            int s_nx = Math.Max(1, (int)Math.Floor(2 * site.HalfX / s_step));
            int s_nz = Math.Max(1, (int)Math.Floor(2 * site.HalfZ / s_step));
            // With a sampler that returns NaN the range stays at these extremes.
            lowest = float.MaxValue;
            highest = float.MinValue;
            for (int s_i = 0; s_i < s_nx; s_i++)
            for (int s_j = 0; s_j < s_nz; s_j++)
            {
                Vec3 s_p = site.ToWorld(-site.HalfX + 2 * site.HalfX * (s_i + 0.5f) / s_nx,
                                        -site.HalfZ + 2 * site.HalfZ * (s_j + 0.5f) / s_nz);
                float s_y = groundAt(s_p.X, s_p.Z);
                if (float.IsNaN(s_y)) continue;
                lowest = Math.Min(lowest, s_y);
                highest = Math.Max(highest, s_y);
            }
        }

        /// Where the smoothing rings go: around the footprint grown a little
        /// past its edge.
        public static List<Vec3> SmoothSpots(Footprint site, float spacing)
        {
            return StandSpots.Ring(site.Grow(SmoothOutside), 0f, spacing);
        }

        /// How far apart the planning samples are spaced.
        public static float Step(Footprint site)
        {
            // Spacing is at least 1 metre and grows so a footprint's area holds about MaxSamples
            // (900) samples. Example: 60 by 60 gives √(3600/900) = 2.
            return Math.Max(1f, (float)Math.Sqrt(4f * site.HalfX * site.HalfZ / MaxSamples));
        }
    }

    /// The rule for where a piece's floor may stand, whether the piece is new
    /// or being built onto. Posts let a floor float as far as they reach; a
    /// floor on the ground must stand on it. Pure.
    public static class GroundRule
    {
        /// How far a floor may reach below its own height before it needs posts.
        public const float PostsBelow = 0.5f;
        /// How far below the floor the ground is set when posts hold it.
        public const float UnderFloor = 0.3f;
        /// <summary>
        /// Slack allowed below the expected ground before a floor counts as floating.
        /// </summary>
        public const float Tolerance = 0.1f;
        /// How uneven a site's ground may be before it is too steep.
        public const float MaxVariance = 4f;
        /// <summary>
        /// Not read by the shown rules.
        /// </summary>
        public const float HoeDigDepth = 0.5f;
        /// How far a post goes into the ground.
        public const float PostsInGround = 0.15f;
        /// How high above the ground an upgrade may lift the floor.
        public const float MaxUpgradeRaise = 2f;

        /// Whether a given reach needs posts at all.
        public static bool HasPosts(float reachBelow) => reachBelow > PostsBelow;

        /// Where the ground under a floor should end up: with posts, between
        /// the natural ground and as far down as the posts reach; without
        /// them, just below the floor.
        public static float Target(float floor, float reachBelow, float natural)
        {
            if (!HasPosts(reachBelow))
                return floor - Math.Max(0f, reachBelow);
            // With posts the ground stays natural if low enough, but no lower than the posts
            // reach. Example: floor 10, reach 2, natural 7 gives max(min(7, 9.7), 8.15) = 8.15.
            return Math.Max(Math.Min(natural, floor - UnderFloor),
                            floor - reachBelow + PostsInGround);
        }

        /// Where the ground under an existing floor being built onto should
        /// end up: unchanged while it is still within reach, else Target's.
        public static float ForUpgrade(float floor, float reachBelow, float current,
                                       float natural)
        {
            float s_low = HasPosts(reachBelow)
                ? floor - reachBelow + PostsInGround
                : floor - Math.Max(0f, reachBelow) - Tolerance;
            if (current >= s_low && current <= floor)
                return current;
            return Target(floor, reachBelow, natural);
        }

        /// Why a floor cannot stand on its ground as is: with posts, when it
        /// is higher above the ground than they reach; without, when the
        /// ground is below where it should be.
        public static RedReason Problem(float floor, float reachBelow, float natural)
        {
            if (HasPosts(reachBelow))
                return floor - natural > reachBelow + 0.001f ? RedReason.TooHigh : RedReason.None;
            return natural < Target(floor, reachBelow, natural) - Tolerance ? RedReason.CantFloat : RedReason.None;
        }

        /// The target the floor would settle at, and why it cannot.
        public static RedReason Judge(float floor, float reachBelow, float natural,
                                      bool upgrade, out float target)
        {
            if (upgrade)
            {
                // Passes the natural ground as the current height, so ground already in range is
                // kept.
                target = ForUpgrade(floor, reachBelow, natural, natural);
                // An upgrade fails only when it would raise the ground more than MaxUpgradeRaise
                // (2 metres).
                return target - natural > MaxUpgradeRaise ? RedReason.TooHigh : RedReason.None;
            }
            target = Target(floor, reachBelow, natural);
            return Problem(floor, reachBelow, natural);
        }

        /// True when the ground under a site is too uneven to level.
        public static bool TooSteep(float lowest, float highest) =>
            highest - lowest > MaxVariance;
    }
}
