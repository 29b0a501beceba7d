using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a walker has stopped getting anywhere: standing within a small distance for more than
    /// a second. A gap between looks longer than a pause starts the watch afresh.
    /// </summary>
    public sealed class LegWatch
    {
        /// <summary>How far a colonist may move and still count as standing.</summary>
        public const float Progress = 0.3f;

        /// <summary>How long they may stand without getting anywhere before it counts.</summary>
        public const double StuckSeconds = 1.0;
        /// <summary>
        /// A gap of over two seconds between looks means the earlier spot is stale.
        /// </summary>
        private const double PauseSeconds = 2.0;
        private float _x, _z;
        private double _since = double.NegativeInfinity, _lastLook = double.NegativeInfinity;

        public void Start() => _since = double.NegativeInfinity;

        /// <summary>Whether the colonist has stood where they are for more than <see cref="StuckSeconds"/>.</summary>
        public bool Stuck(float x, float z, double now)
        {
            // The first look after Start, or after a gap, only marks the spot and never reports
            // stuck.
            bool newPause = double.IsNegativeInfinity(_since) || now - _lastLook > PauseSeconds;
            _lastLook = now;
            float dx = x - _x, dz = z - _z;
            // Moving beyond Progress starts the watch again from the new spot.
            if (newPause || dx * dx + dz * dz > Progress * Progress)
            {
                _x = x; _z = z; _since = now;
                return false;
            }
            // Strictly more than StuckSeconds must pass.
            return now - _since > StuckSeconds;
        }
    }
}
