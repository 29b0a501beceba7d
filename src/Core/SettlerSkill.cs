/*
 * Turns a settler's tool level into practice, damage, speed and level-ups. Each gathering hit
 * yields practice scaled by the learning rate, Raise feeds that practice toward the next level's
 * requirement, and the level sets a random damage band and a speed multiplier.
 */
using System;

namespace VikingColonies.Core
{
    // How good a settler is with his tools.
    public static class SettlerSkill
    {
        public const float MaxLevel = 100f;

        // Each gathering swing is one hit.
        public const float XpPerHit = 1f;

        public static float PracticePerHit(float learningRate)
        {
            return XpPerHit * Math.Max(0f, learningRate);
        }

        // The centre climbs from 0.4 at level 0 to 1 at MaxLevel, spread
        // 0.15 either side, clamped to 0..1.
        public static float DamageFactor(float level, float random01)
        {
            // Example: level 50 gives a centre of 0.7 and a band from 0.55 to 0.85, so a roll of
            // 0.5 yields 0.7. At level 0 the band runs from 0.25 to 0.55.
            float centre = 0.4f + 0.6f * Clamp01(level / MaxLevel);
            float lo = Clamp01(centre - 0.15f);
            float hi = Clamp01(centre + 0.15f);
            return lo + (hi - lo) * Clamp01(random01);
        }

        public static float HitFactor(float level, float random01, float workSpeed)
        {
            return DamageFactor(level, random01) * Math.Max(0f, workSpeed);
        }

        public static float SpeedFactor(float level)
        {
            return 1f + Clamp01(level / MaxLevel);
        }

        // pow(floor(level + 1), 1.5) * 0.5 + 0.5. Raise stops at MaxLevel.
        public static float NextLevelRequirement(float level)
        {
            // Level 0 needs 1, and level 3 needs 4.5, since pow(4, 1.5) is 8, times 0.5 is 4, plus
            // 0.5 is 4.5.
            return (float)(Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5 + 0.5);
        }

        // True when the amount brought a new level.
        public static bool Raise(ref float level, ref float progress, float amount)
        {
            if (level >= MaxLevel)
            {
                return false;
            }
            progress += amount;
            if (progress < NextLevelRequirement(level))
            {
                return false;
            }
            // Progress beyond the requirement is thrown away, and one call gains at most one level
            // however large the amount.
            level = Math.Min(MaxLevel, level + 1f);
            progress = 0f;
            return true;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
