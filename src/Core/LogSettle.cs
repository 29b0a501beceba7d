/*
 * Tracks one felled log's settling over time and holds the related speed, float and wait rules. A
 * caller creates a LogSettle with the felling time and feeds Update the speed of the fastest piece
 * on each check. Update reports Settled once that speed has stayed at or below StillSpeed for
 * StillSeconds, or GaveUp once GiveUpSeconds have passed since the start. The static helpers
 * decide whether a log counts as moving, whether a settler's swing pauses, which status token to
 * show and whether a settler's blow pushes the log.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Felled logs coming to rest: settled once the fastest piece has stayed slow
    /// for a second, given up on after a fixed limit.
    /// </summary>
    public sealed class LogSettle
    {
        public const float StillSpeed = 0.3f;
        public const double StillSeconds = 1d;
        public const double GiveUpSeconds = 15d;
        public const float AfloatMargin = 0.5f;
        public const float SwingSpeed = 1.5f;

        private readonly double _start;
        /// <summary>
        /// NaN means the log is not currently still; otherwise it holds the time the current still
        /// stretch began.
        /// </summary>
        private double _stillSince = double.NaN;

        public LogSettle(double start)
        {
            _start = start;
        }

        public static bool IsMoving(float speed)
        {
            return speed > StillSpeed;
        }

        /// <summary>A floating log never counts as moving.</summary>
        public static bool IsMoving(float speed, bool afloat)
        {
            return !afloat && IsMoving(speed);
        }

        public static bool IsAfloat(float centreHeight, float liquidLevel)
        {
            // The centre counts as afloat while it is below the liquid surface plus AfloatMargin,
            // so a log resting just above the water still counts.
            return centreHeight < liquidLevel + AfloatMargin;
        }

        public static bool PausesSwing(float speed, bool afloat, bool safeFromLogs)
        {
            if (afloat)
            {
                return false;
            }
            // A settler who is safe from logs only pauses for speeds above SwingSpeed; anyone else
            // pauses as soon as the log is moving at all.
            return speed > (safeFromLogs ? SwingSpeed : StillSpeed);
        }

        public static string WaitStatus(bool afterFelling)
        {
            return afterFelling ? "$vc_status_keeping_clear" : "$vc_status_felling";
        }

        public static bool SkipAfterWait(SettleState end, bool theirLogStillMoving)
        {
            // Only a give-up while their own log is still moving leads to a skip; a settled log,
            // or a give-up after their log has stopped, lets the work go on.
            return end == SettleState.GaveUp && theirLogStillMoving;
        }

        public static float BlowPush(bool bySettler, float push)
        {
            // A settler's own blow adds no push; other blows pass their push through unchanged.
            return bySettler ? 0f : push;
        }

        public SettleState Update(float fastestSpeed, double now)
        {
            // Any fast reading restarts the still stretch, so brief pauses while the log rolls do
            // not add up.
            if (IsMoving(fastestSpeed))
            {
                _stillSince = double.NaN;
            }
            else if (double.IsNaN(_stillSince))
            {
                _stillSince = now;
            }

            // Settled is checked before the time limit, so a log that becomes still on the same
            // check as the limit still counts as settled. Example: start 10, speed drops at 12.0,
            // Update at 13.0 returns Settled.
            if (!double.IsNaN(_stillSince) && now - _stillSince >= StillSeconds)
            {
                return SettleState.Settled;
            }
            // The give-up clock runs from construction and is never reset by movement: with start
            // 0, a log that goes still at 14.5 gets GaveUp at 15.0.
            return now - _start >= GiveUpSeconds ? SettleState.GaveUp : SettleState.Moving;
        }
    }
}
