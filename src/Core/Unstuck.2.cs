namespace VikingColonies.Core
{
    /// <summary>
    /// What a villager does to get itself out of standing still: a hop first, then
    /// sidesteps to alternating sides, for a limited number of rounds.
    /// </summary>
    public sealed class Unstuck
    {
        public const float MoveDistance = 0.5f;
        public const double HopAfter = 3;
        public const double SidestepAfter = 5;
        public const float SidestepSeconds = 0.5f;
        /// <summary>Inside this of its goal a villager is not stuck - it has arrived.</summary>
        public const float NearGoal = 3f;
        /// <summary>The sidesteps tried before giving up until the villager moves again.</summary>
        public const int MaxRounds = 2;
        /// <summary>A gap between checks longer than this starts the count over.</summary>
        private const double PauseSeconds = 1;

        private float _x, _z;
        private double _since = double.NegativeInfinity;
        private double _lastCheck = double.NegativeInfinity;
        private bool _hopped;
        private int _nextSide = 1;
        private bool _stepping;
        private int _stepSide = 1;
        private int _rounds;

        /// <summary>Which way a sidestep goes while it lasts.</summary>
        public int Side => _stepping ? _stepSide : _nextSide;

        /// <summary>What to do about the villager on this tick.</summary>
        /// <param name="toGoal">How far the villager still has to go -
        /// <c>float.MaxValue</c> when it has no goal.</param>
        public UnstuckMove Check(float x, float z, double now, float toGoal = float.MaxValue)
        {
            // A pause longer than a second, or being within 3 metres of the goal, resets
            // everything just as a real move would.
            bool away = now - _lastCheck > PauseSeconds || toGoal < NearGoal;
            _lastCheck = now;
            // A sidestep lasts a single tick; Side falls back to the next side afterwards.
            _stepping = false;

            float dx = x - _x, dz = z - _z;
            // Moving more than half a metre from the anchor counts as progress, and the wait
            // starts over.
            if (away || dx * dx + dz * dz > MoveDistance * MoveDistance)
            {
                _x = x; _z = z; _since = now;
                _hopped = false;
                _rounds = 0;
                return UnstuckMove.None;
            }

            // The rounds are used up: left in place until it moves again.
            if (_rounds >= MaxRounds) return UnstuckMove.None;

            double waited = now - _since;
            // At 3 seconds still, the villager hops once.
            if (!_hopped && waited >= HopAfter)
            {
                _hopped = true;
                return UnstuckMove.Hop;
            }

            // At 5 seconds it sidesteps, and the wait restarts. Clearing the hop flag lets it hop
            // again 3 seconds later.
            if (waited >= SidestepAfter)
            {
                _stepping = true;
                _rounds++;
                _stepSide = _nextSide;
                // Sides alternate: the first sidestep goes to +1, the next to -1.
                _nextSide = -_nextSide;
                _since = now;
                _hopped = false;
                return UnstuckMove.Sidestep;
            }
            return UnstuckMove.None;
        }
    }
}
