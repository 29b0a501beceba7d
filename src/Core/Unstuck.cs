/*
 * Watches one stopped settler and says when to hop or sidestep. Check is called over and over with
 * the position and time and measures drift from an anchor point. Three seconds without moving
 * brings a hop, five a sidestep, and each sidestep flips the side for the next one. After
 * MaxRounds sidesteps it goes quiet until the settler moves or the watch restarts. Side gives the
 * direction to use.
 */
using System;

namespace VikingColonies.Core
{
    public enum UnstuckMove { None, Hop, Sidestep }

    // Getting a stopped settler moving again: watching, hopping, then sidestepping
    // to alternating sides.
    public sealed class Unstuck
    {
        public const float MoveDistance = 0.5f;
        public const double HopAfter = 3.0;
        public const double SidestepAfter = 5.0;
        public const float SidestepSeconds = 0.5f;
        public const float NearGoal = 3f;
        /// <summary>
        /// After two sidesteps Check gives nothing further until the watch is reset.
        /// </summary>
        public const int MaxRounds = 2;

        private const double PauseSeconds = 1.0;

        private float _x, _z;
        /// <summary>
        /// Negative infinity makes the first Check always restart and set the anchor.
        /// </summary>
        private double _since = double.NegativeInfinity, _lastCheck = double.NegativeInfinity;
        private bool _hopped;
        private int _nextSide = 1, _stepSide = 1;
        private bool _stepping;
        private int _rounds;

        /// <summary>
        /// On the call that returned Sidestep, the side just chosen; otherwise the side the next
        /// sidestep will take.
        /// </summary>
        public int Side => _stepping ? _stepSide : _nextSide;

        public UnstuckMove Check(float x, float z, double now, float toGoal = float.MaxValue)
        {
            // A long pause between checks, or being near the goal, starts the watch afresh.
            bool restart = now - _lastCheck > PauseSeconds || toGoal < NearGoal;
            _lastCheck = now;
            // Cleared on every call, so the step side shows only on the call that returned
            // Sidestep.
            _stepping = false;
            // Measured from the anchor, not the last check, so slow creeping adds up until it
            // passes MoveDistance.
            float dx = x - _x, dz = z - _z;
            if (restart || Math.Sqrt(dx * dx + dz * dz) > MoveDistance)
            {
                _x = x; _z = z; _since = now;
                // The only place the round count resets.
                _hopped = false; _rounds = 0;
                return UnstuckMove.None;
            }
            if (_rounds >= MaxRounds) return UnstuckMove.None;
            double stuckFor = now - _since;
            // With the anchor set at t=0, a check at 3 s hops and one at 5 s sidesteps to side 1.
            // The count restarts there, giving a hop at 8 s and a sidestep to side -1 at 10 s, and
            // then nothing.
            if (!_hopped && stuckFor >= HopAfter)
            {
                _hopped = true;
                return UnstuckMove.Hop;
            }
            if (stuckFor >= SidestepAfter)
            {
                _stepping = true; _rounds++;
                _stepSide = _nextSide; _nextSide = -_nextSide;
                // Restarting the clock spaces the next hop and sidestep from this step.
                _since = now; _hopped = false;
                return UnstuckMove.Sidestep;
            }
            return UnstuckMove.None;
        }
    }
}
