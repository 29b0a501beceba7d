/*
 * Decides what height the ground under a piece is levelled to and whether placement is refused. A
 * piece counts as having posts when it reaches more than PostsBelow under its floor. Posted pieces
 * keep their posts PostsInGround deep, while others get ground brought to their base. Judge joins
 * Target, ForUpgrade and Problem for a placement. Reading, WhenUnread and TooSteep pick the ground
 * height to trust, whether to wait for unread ground, and whether a site is too uneven.
 */
using System;

namespace VikingColonies.Core
{
    public static class GroundRule
    {
        public const float PostsBelow = 0.5f;

        public const float UnderFloor = 0.3f;

        public const float Tolerance = 0.1f;

        public const float MaxVariance = 4f;

        public const float HoeDigDepth = 0.5f;

        public const float PostsInGround = 0.15f;

        public const float MaxUpgradeRaise = 2f;

        public const float NotLoadedWaitSeconds = 60f;

        public const float MissingWaitSeconds = 10f;

        public static bool HasPosts(float reachBelow) => reachBelow > PostsBelow;

        /// <summary>
        /// Without posts the ground goes to the piece's base, floor minus a non-negative reach.
        /// With posts, natural ground is lowered to at most UnderFloor below the floor and raised
        /// to at least PostsInGround above the post bottoms. Example: floor 10, reach 2, natural 8
        /// gives max(min(8, 9.7), 8.15) = 8.15.
        /// </summary>
        public static float Target(float floor, float reachBelow, float natural)
        {
            if (!HasPosts(reachBelow)) return floor - Math.Max(0f, reachBelow);
            return Math.Max(Math.Min(natural, floor - UnderFloor), floor - reachBelow + PostsInGround);
        }

        /// <summary>
        /// Keeps current ground that already lies between the lowest acceptable height and the
        /// floor, so an upgrade leaves suitable ground alone. Without posts, Tolerance widens that
        /// band downward. Otherwise it falls back to Target.
        /// </summary>
        public static float ForUpgrade(float floor, float reachBelow, float current, float natural)
        {
            float upgradeMax;
            if (HasPosts(reachBelow)) upgradeMax = floor - reachBelow + PostsInGround;
            else upgradeMax = floor - Math.Max(0f, reachBelow) - Tolerance;
            bool keepCurrentLevel = current >= upgradeMax && current <= floor;
            if (keepCurrentLevel) return current;
            return Target(floor, reachBelow, natural);
        }

        /// <summary>
        /// With posts, TooHigh when the floor stands farther above natural ground than the posts
        /// reach, with 0.001 absorbing float error. Without posts, CantFloat when natural ground is
        /// more than Tolerance below the target.
        /// </summary>
        public static RedReason Problem(float floor, float reachBelow, float natural)
        {
            if (HasPosts(reachBelow))
                return floor - natural > reachBelow + 0.001f ? RedReason.TooHigh : RedReason.None;
            return natural < Target(floor, reachBelow, natural) - Tolerance ? RedReason.CantFloat : RedReason.None;
        }

        public static RedReason Judge(float floor, float reachBelow, float natural, bool upgrade, out float target)
        {
            if (upgrade)
            {
                // Natural ground is passed as current, so ground already in the band is kept.
                // Raising it by more than MaxUpgradeRaise is refused.
                target = ForUpgrade(floor, reachBelow, natural, natural);
                return target - natural > MaxUpgradeRaise ? RedReason.TooHigh : RedReason.None;
            }
            target = Target(floor, reachBelow, natural);
            return Problem(floor, reachBelow, natural);
        }

        public static float Reading(bool hasGameGround, float gameGround, bool hasSolid, float solid,
                                    float asMade)
        {
            if (hasGameGround) return gameGround;
            return hasSolid ? solid : asMade;
        }

        /// <summary>
        /// Waits up to 60 s while any point is not loaded and up to 10 s while any is missing, then
        /// plans anyway.
        /// </summary>
        public static UnreadGround WhenUnread(int notLoaded, int missing, float waitedSeconds)
        {
            if (notLoaded > 0 && waitedSeconds < NotLoadedWaitSeconds) return UnreadGround.Wait;
            if (missing > 0 && waitedSeconds < MissingWaitSeconds) return UnreadGround.Wait;
            return UnreadGround.Plan;
        }

        /// <summary>
        /// Example: lowest 1 and highest 5.5 differ by 4.5, which exceeds MaxVariance.
        /// </summary>
        public static bool TooSteep(float lowest, float highest) => highest - lowest > MaxVariance;
    }
}
