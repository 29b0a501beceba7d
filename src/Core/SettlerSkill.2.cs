using System;

namespace VikingColonies.Core
{
    // A settler's weapon skill: the level, how it is practised and what it buys.
    public static class SettlerSkill
    {
        public const float MaxLevel = 100f;

        // One hit on a living target is one unit of practice.
        public const float XpPerHit = 1f;

        public static float PracticePerHit(float learningRate)
        {
            return XpPerHit * Math.Max(0f, learningRate);
        }

        // The damage factor at this level: from 0.4 untrained to 1.0 at the
        // top, spread 0.15 either way by `random01`.
        public static float DamageFactor(float level, float random01)
        {
            // At level 50 the center is 0.7, so the damage factor lies between 0.55 and 0.85. At
            // level 0 the range is 0.25 to 0.55.
            float center = 0.4f + 0.6f * Clamp01(level / MaxLevel);
            float low = Clamp01(center - 0.15f);
            float high = Clamp01(center + 0.15f);
            return low + (high - low) * Clamp01(random01);
        }

        // The attack speed factor, from 1 untrained to 2 at the top.
        public static float SpeedFactor(float level)
        {
            return 1f + Clamp01(level / MaxLevel);
        }

        // The practice needed to climb from this level to the next:
        //
        //     floor(level + 1)^1.5 * 0.5 + 0.5
        public static float NextLevelRequirement(float level)
        {
            // From level 0 the requirement is 1 × 0.5 + 0.5 = 1. From level 3 it is 4^1.5 × 0.5 +
            // 0.5 = 4.5. A fractional level counts by its floor.
            return (float)(Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5 + 0.5);
        }

        // Adds `amount` of practice and climbs if it crosses the line; the
        // surplus is dropped. Returns whether the level went up.
        public static bool Raise(ref float level, ref float progress, float amount)
        {
            // Nothing is added at the cap, so progress stays as it is.
            if (level >= MaxLevel)
                return false;
            progress += amount;
            if (progress < NextLevelRequirement(level))
                return false;
            // Only one level is gained per call, however large the amount.
            level = Math.Min(MaxLevel, level + 1f);
            progress = 0f;
            return true;
        }

        static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
