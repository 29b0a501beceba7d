/*
 * Tracks the smallest distance to the target seen so far and reports the walker stuck once no new
 * best, lower by more than the minimum, has arrived within the timeout. Update is fed each reading
 * together with a clock in seconds, and Reset returns the detector to its fresh state.
 */
using System;

namespace VikingColonies.Core
{
    // Decides whether something has given up on walking: no progress toward its target for a while.
    public sealed class StuckDetector
    {
        private readonly float _minProgress;
        private readonly double _timeout;

        private float _best = float.MaxValue;
        /// <summary>
        /// NaN means no reading has come since construction or Reset, so the first Update always
        /// counts as progress.
        /// </summary>
        private double _lastProgress = double.NaN;

        public StuckDetector(float minProgressMeters = 0.5f, double timeoutSeconds = 10.0)
        {
            _minProgress = minProgressMeters;
            _timeout = timeoutSeconds;
        }

        public bool IsStuck { get; private set; }

        public void Reset()
        {
            _best = float.MaxValue;
            _lastProgress = double.NaN;
            IsStuck = false;
        }

        // Feed the walk's current distance to target. Progress is a drop of more than the minimum below the best distance seen.
        public bool Update(float distance, double now)
        {
            // With the defaults and a best of 20, a reading of 19.6 is not progress but 19.4 is.
            // The best only ever falls.
            if (double.IsNaN(_lastProgress) || distance < _best - _minProgress)
            {
                _best = Math.Min(_best, distance);
                _lastProgress = now;
                return IsStuck = false;
            }
            // The walker is stuck once the timeout has passed since the last progress. For
            // example, progress at 3 s and now at 13 s with a 10 s timeout is stuck. The flag
            // clears on the next progress.
            return IsStuck = (now - _lastProgress) >= _timeout;
        }
    }
}
