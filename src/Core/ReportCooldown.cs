/*
 * Rate-limits bug reports: TryStart records a start only when at least Seconds have passed since
 * the last recorded one, so a refused attempt doesn't push the wait back. The first call is never
 * busy.
 */
using System;

namespace VikingColonies.Core
{
    // A report can be started at most once every Seconds. Only a start that went through counts.
    public sealed class ReportCooldown
    {
        public const double Seconds = 10.0;

        public bool Busy(double now) { return now - _last < Seconds; }

        public bool TryStart(double now)
        {
            if (Busy(now)) return false;
            _last = now;
            return true;
        }

        /// <summary>
        /// Rounds up: 3.2 s left shows as 4.
        /// </summary>
        public int SecondsLeft(double now) { return Busy(now) ? (int)Math.Ceiling(Seconds - (now - _last)) : 0; }

        private double _last = double.NegativeInfinity;
    }
}
