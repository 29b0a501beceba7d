/*
 * Follows one door request across calls and reports when progress toward it stalls. Passed keeps
 * the door's key, a count, the best distance and the time of the last call. Arrived, or a true
 * result, clears the key so the next call starts over.
 */
namespace VikingColonies.Core
{
    // Whether a settler going for a door is going round in circles: the same door asked for
    // again and again without getting nearer.
    public sealed class DoorLoop
    {
        public const int Passes = 3;
        public const float Nearer = 1f;
        public const double LoopGap = 30.0;
        public const double NoWayFor = 300.0;

        private string _key;
        private int _passes;
        /// <summary>
        /// The closest distance reached since the count last restarted.
        /// </summary>
        private float _best;
        private double _last;

        // True once the same door has been asked for Passes times in a row (no more than LoopGap
        // seconds apart) without getting Nearer than the best distance so far.
        public bool Passed(string key, float distance, double now)
        {
            // A different door, or a gap longer than LoopGap, restarts tracking with no best
            // distance.
            if (key != _key || now - _last > LoopGap)
            {
                _key = key;
                _passes = 0;
                _best = float.MaxValue;
            }

            // Only an improvement of more than Nearer counts as progress and restarts the count at
            // 1. For the distances 20, 19.5 and 19.2 within 30 s, 20 sets the best, the other two
            // miss 19, and the third call returns true.
            if (distance < _best - Nearer)
            {
                _best = distance;
                _passes = 1;
            }
            else
            {
                _passes++;
            }

            _last = now;
            if (_passes < Passes)
            {
                return false;
            }

            // Clearing the key makes the next call for the same door start afresh.
            _key = null;
            return true;
        }

        public void Arrived()
        {
            _key = null;
        }
    }
}
