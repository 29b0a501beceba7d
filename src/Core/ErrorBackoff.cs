/*
 * Tracks one failing loop's pause and report state from the times the caller passes in. The caller
 * checks Paused before each run and calls Fail when a run fails. Fail lengthens the next pause,
 * resets it after a quiet spell, and counts quiet failures until a report is allowed.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// The self-protecting rule for a loop that fails every time it runs: without it the same
    /// failure would repeat, and be logged, every frame.
    ///
    /// So a failure PAUSES the loop, at first for five seconds and a time that doubles per
    /// failure up to a minute, calms back down after a minute of quiet, and reports at most once
    /// a minute with how many failures that report covers.
    ///
    /// Pure: the caller reads the clock and writes the report, so this is testable.
    /// </summary>
    public sealed class ErrorBackoff
    {
        /// <summary>The first pause, and the pause of any failure after a long quiet.</summary>
        public const float FirstPause = 5f;

        /// <summary>The longest pause.</summary>
        public const float MaxPause = 60f;

        /// <summary>This long without a failure and the pause calms back to the first one.</summary>
        public const float CalmAfter = 60f;

        /// <summary>At most one failure report this often.</summary>
        public const float ReportEvery = 60f;

        /// <summary>
        /// Starting at negative infinity makes the first Fail see an endless quiet, so it begins at
        /// FirstPause. It also makes that first failure always reportable, since _lastReport starts
        /// the same way.
        /// </summary>
        private float _pauseUntil = float.NegativeInfinity;
        private float _nextPause = FirstPause;
        private int _unreported;
        private float _lastReport = float.NegativeInfinity;

        /// <summary>The pause the latest failure earned, for the report line.</summary>
        public float LastPause { get; private set; }

        /// <summary>True while failures are being paused through.</summary>
        public bool Paused(float now)
        {
            return now < _pauseUntil;
        }

        /// <summary>
        /// Record a failure at <paramref name="now"/> and say whether this one should be
        /// reported: it returns how many failures the report covers (this one plus the quiet
        /// ones since the last report), or zero when this one stays quiet too.
        /// </summary>
        public int Fail(float now)
        {
            // The quiet spell is measured from the end of the last pause, not from the last
            // failure.
            if (now - _pauseUntil > CalmAfter)
            {
                _nextPause = FirstPause;
            }

            LastPause = _nextPause;
            _pauseUntil = now + LastPause;
            // Doubling is capped, so from 5 the pauses run 5, 10, 20, 40 and then stay at 60.
            _nextPause = Math.Min(MaxPause, _nextPause * 2f);
            _unreported++;
            // Example from time 0: failures at 0, 5, 15, 35 and 75 earn pauses of 5, 10, 20, 40
            // and 60. The failure at 0 reports 1, the next three return 0, and the one at 75
            // reports 4.
            if (now - _lastReport < ReportEvery)
            {
                return 0;
            }

            _lastReport = now;
            var n = _unreported;
            _unreported = 0;
            return n;
        }
    }
}
