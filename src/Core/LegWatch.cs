/*
 * Tells whether a walker has stalled on its current leg by remembering where it last moved from
 * and when. Each call to Stuck moves that anchor whenever the walker has gone more than Progress
 * or the watch is starting over. Only standing still for longer than StuckSeconds makes it true.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether one walk to the next waypoint of a path has gone on too long: the walker
    /// is not reaching it. One instance per pathfinding session.
    /// </summary>
    public sealed class LegWatch
    {
        /// <summary>How long a walker has to stand without progress to count as stuck.</summary>
        public const double StuckSeconds = 1;
        /// <summary>How little a walker counts as having moved: 0.3 m.</summary>
        public const float Progress = 0.3f;

        float _x, _z;
        double _since = double.NegativeInfinity;
        double _lastLook = double.NegativeInfinity;
        const double PauseSeconds = 2;

        /// <summary>Forgets the walk, so the next look starts a new one.</summary>
        public void Start() { _since = double.NegativeInfinity; }

        /// <summary>True once the walker has stood where it was for <see cref="StuckSeconds"/>.</summary>
        /// <remarks>
        /// <para>
        /// A walk not looked at for longer than <c>PauseSeconds</c> counts as a new walk,
        /// and the timer restarts from that look.
        /// </para>
        /// </remarks>
        public bool Stuck(float x, float z, double now)
        {
            // A gap between looks of more than PauseSeconds restarts the watch, so a walker that
            // was not looked at for a while is not called stuck on the first look back.
            bool newWalk = double.IsNegativeInfinity(_since) || now - _lastLook > PauseSeconds;
            _lastLook = now;
            float dx = x - _x;
            float dz = z - _z;
            if (newWalk || dx * dx + dz * dz > Progress * Progress)
            {
                _x = x;
                _z = z;
                _since = now;
                return false;
            }
            return now - _since > StuckSeconds;
        }
    }
}
