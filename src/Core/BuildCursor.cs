using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Walks the build list in order. Failures are counted until a piece
    /// is placed, which puts the count back to zero.
    /// </summary>
    public sealed class BuildCursor
    {
        private readonly IReadOnlyList<int> _order;
        private int _position;
        private int _failedSinceSuccess;

        public int LastTried { get; private set; } = -1;

        public BuildCursor(IReadOnlyList<int> order)
        {
            // A null order behaves as an empty list, so Next finds nothing open and returns -1.
            _order = order ?? new int[0];
        }

        /// <summary>
        /// True when at least as many tries have failed since the last success
        /// as there are open pieces.
        /// </summary>
        public bool Stuck { get; private set; }

        public int Next(Func<int, bool> isOpen, Func<int, bool> canPlace, int maxTries = int.MaxValue)
        {
            int open = _order.Count(isOpen);
            if (open == 0)
            {
                Stuck = false;
                return -1;
            }
            // Skipped bounds the walk to one full lap, so closed entries cannot spin the loop;
            // tries caps how many open pieces are tested per call.
            for (int tries = 0, skipped = 0; skipped < _order.Count && tries < maxTries; skipped++)
            {
                int i = _order[_position];
                // The position moves on before the test, so the next call starts after this piece
                // even when it failed.
                _position = (_position + 1) % _order.Count;
                if (!isOpen(i)) continue;
                tries++;
                LastTried = i;
                if (canPlace(i))
                {
                    Restart();
                    return i;
                }
                // Failures carry across calls until a success or Restart clears them.
                _failedSinceSuccess++;
            }
            // Stuck compares failures against the pieces open now, e.g. 3 open and 3 failures
            // since the last success marks it stuck.
            Stuck = _failedSinceSuccess >= open;
            return -1;
        }

        /// <summary>
        /// Starts again from the top of the order and clears the failure count
        /// and the stuck flag.
        /// </summary>
        public void Restart()
        {
            _position = 0;
            _failedSinceSuccess = 0;
            Stuck = false;
        }
    }
}
