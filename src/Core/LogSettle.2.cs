namespace VikingColonies.Core
{
    /// <summary>
    /// When a dropped log counts as settled: once it has been still for a second, giving up after
    /// fifteen seconds. A log afloat never counts as moving.
    /// </summary>
    public sealed class LogSettle
    {
        /// <summary>The speed at or below which a body counts as still.</summary>
        public const float StillSpeed = 0.3f;

        /// <summary>
        /// StillSeconds must pass with no movement; a log found still at 3 is settled at 4.
        /// </summary>
        public const double StillSeconds = 1.0;
        public const double GiveUpSeconds = 15.0;

        private readonly double _start;
        private double _stillSince = double.NaN;

        /// <summary>How far above the liquid's level a log's centre may be and still be afloat.</summary>
        public const float AfloatMargin = 0.5f;

        /// <summary>
        /// The give-up time is counted from construction, not from the first update.
        /// </summary>
        public LogSettle(double start) => _start = start;

        public static bool IsMoving(float speed) => speed > StillSpeed;

        public static bool IsAfloat(float centreHeight, float liquidLevel) =>
            centreHeight < liquidLevel + AfloatMargin;

        /// <summary>Whether a log is moving: never while it rests afloat.</summary>
        public static bool IsMoving(float speed, bool afloat) => !afloat && IsMoving(speed);

        /// <summary>Whether every rigidbody has been still for a second, giving up at the cap.</summary>
        public SettleState Update(float fastestSpeed, double now)
        {
            // Update uses the speed alone; being afloat is not asked here.
            bool moving = IsMoving(fastestSpeed);
            // Any movement restarts the still time.
            if (moving) _stillSince = double.NaN;
            else if (double.IsNaN(_stillSince)) _stillSince = now;
            bool still = !double.IsNaN(_stillSince) && now - _stillSince >= StillSeconds;
            // Settled is checked before the cap, so a log still at the cap settles rather than
            // gives up.
            if (still) return SettleState.Settled;
            if (now - _start >= GiveUpSeconds) return SettleState.GaveUp;
            return SettleState.Moving;
        }
    }
}
