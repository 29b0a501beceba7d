/*
 * Numbers and two small rules for slowing a carried log. Calms leaves falling trunks and split
 * logs alone. SidewaysScale gives the factor that brings any faster horizontal speed down to
 * MaxSideways, keeping its direction.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// How a carried log is held back so that it does not move faster sideways than the
    /// men around it can stay clear of.
    /// </summary>
    public static class LogCalming
    {
        /// <summary>The fastest a log may move sideways, in metres a second.</summary>
        public const float MaxSideways = 2.0f;

        /// <summary>For how long it has to be fast before it is watched over.</summary>
        public const float Seconds = 2.0f;

        /// <summary>How near it has to be to hold, in metres.</summary>
        public const float Radius = 10f;

        /// <summary>How near it has to be to hold once it is falling, in metres.</summary>
        public const float FellRadius = 23f;

        /// <summary>For how long after it has fallen to keep holding.</summary>
        public const float FellSeconds = 8f;

        /// <summary>True only when the log is neither a falling trunk nor a split log.</summary>
        public static bool Calms(bool fallingTrunk, bool splitLog)
        {
            return !fallingTrunk && !splitLog;
        }

        /// <summary>What to multiply a log's horizontal speed by so that it moves no faster than <see cref="MaxSideways"/>.</summary>
        public static float SidewaysScale(float vx, float vz)
        {
            float d = (float)System.Math.Sqrt((double)(vx * vx + vz * vz));
            // Speeds at or under the cap keep a factor of 1. A sideways speed of 3 m/s (vx 3, vz
            // 0) gets 2/3, which brings it to 2.
            return d <= MaxSideways ? 1f : MaxSideways / d;
        }
    }
}
