using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// One walk's route: how far the character walked along the way, and the longest she stood still while
    /// away from a door.
    /// </summary>
    public sealed class WalkTrace
    {
        /// <summary>Below this speed she counts as standing still.</summary>
        public const float StillSpeed = 0.3f;

        public float Walked { get; private set; }
        public float LongestStop { get; private set; }

        private bool _any;
        private Vec3 _last;
        private float _lastTime;
        private float _stillSince = float.NaN;

        public void Add(float time, Vec3 at, bool nearDoor)
        {
            if (_any)
            {
                // Only the ground-plane distance counts, so climbing or falling adds nothing to
                // the walked length.
                float moved = (float)Math.Sqrt((at.X - _last.X) * (at.X - _last.X) + (at.Z - _last.Z) * (at.Z - _last.Z));
                Walked += moved;
                // The floor of 0.001 seconds keeps two samples at the same time from dividing by
                // zero; such a pair reads as very fast, not still.
                float speed = moved / Math.Max(0.001f, time - _lastTime);
                // A halt near a door ends the current stop, so waiting at a door never builds
                // toward LongestStop.
                if (speed < StillSpeed && !nearDoor)
                {
                    // A stop is timed from the previous sample, the last moment she was known to
                    // be moving, so a single slow step already counts its whole interval.
                    if (float.IsNaN(_stillSince)) _stillSince = _lastTime;
                    LongestStop = Math.Max(LongestStop, time - _stillSince);
                }
                else _stillSince = float.NaN;
            }
            // The first sample only sets the starting point; it adds no distance and no stop.
            _any = true;
            _last = at;
            _lastTime = time;
        }
    }

    /// <summary>
    /// How a walk ended: where it started, where it was going, where it stopped, how far it went and whether it
    /// got there.
    /// </summary>
    public struct WalkEnd
    {
        public Vec3 From;
        public Vec3 Goal;
        public Vec3 At;
        public float Walked;
        public float Straight;
        public float LongestStop;
        public float Seconds;
        public bool Reached;
        public bool StoodStill;

        /// <summary>
        /// A reached end that walked much further than the fair way there. Only walks of at least
        /// <see cref="WalkWatch.MinStraight"/> count; a way through a door gets a tighter factor and less slack.
        /// </summary>
        public bool LongWay(float fairWay, bool throughDoor)
        {
            // An unreached walk, or one shorter than MinStraight, is never a long way, however far
            // it wandered.
            if (!Reached || fairWay < WalkWatch.MinStraight) return false;
            // With a door the allowance is 1.25 times plus 3; otherwise 1.5 times plus 8. For a
            // fair way of 10 that is 15.5 against 23.
            return Walked > (throughDoor ? fairWay * 1.25f + 3f : fairWay * 1.5f + 8f);
        }
    }

    /// <summary>
    /// Follows a walk sample by sample and declares it over when she arrives, stops walking or heads for a
    /// different goal.
    /// </summary>
    public sealed class WalkWatch
    {
        /// <summary>Less straight-line distance than this is not a long way to walk.</summary>
        public const float MinStraight = 5f;
        /// <summary>A reached end must walk this many times the straight-line distance plus slack.</summary>
        public const float LongWayFactor = 1.5f;
        public const float LongWaySlack = 8f;
        /// <summary>Stood still longer than this with somewhere left to go: stuck.</summary>
        public const float StillAllowed = 2f;
        /// <summary>A goal this far from the last is a different walk.</summary>
        public const float NewGoal = 1f;
        /// <summary>Samples further apart than this in time are different walks.</summary>
        public const float MaxGap = 1f;
        /// <summary>A position this far from the last sample was not walked there.</summary>
        public const float MaxStep = 3f;

        private bool _open;
        private Vec3 _from;
        private Vec3 _goal;
        private Vec3 _last;
        private float _started;
        private float _lastTime;
        private WalkTrace _trace;

        /// <param name="at">her position this frame.</param>
        /// <param name="goal">where she is walking to.</param>
        /// <param name="nearDoor">whether a door is near, so a halt there does not count as standing still.</param>
        /// <param name="arrivedAt">where she arrived, if she did; ends the open walk as reached when it matches its goal.</param>
        public WalkEnd? Sample(float time, Vec3 at, bool walking, Vec3 goal, bool nearDoor, Vec3? arrivedAt = null)
        {
            // A time gap over MaxGap or a jump over MaxStep drops the open walk without reporting
            // it, since the route in between was never seen.
            if (_open && (time - _lastTime > MaxGap || Flat(at, _last) > MaxStep)) _open = false;  // carried on without sampling it

            WalkEnd? ended = null;
            // Arrival is checked first, so a walk that reaches its goal ends as reached even if
            // walking stops or a new goal comes in the same frame.
            if (_open && arrivedAt.HasValue && Flat(arrivedAt.Value, _goal) <= NewGoal)
            {
                // The arrival position is traced first so the final step counts toward Walked.
                _trace.Add(time, at, nearDoor);
                ended = End(at, reached: true);
                _open = false;
            }
            else if (_open && (!walking || Flat(goal, _goal) > NewGoal))
            {
                // An abandoned walk ends at the last sampled position, not this frame's, since
                // this frame may already belong to the next walk.
                ended = End(_last, reached: false);
                _open = false;
            }

            // When not walking, no new walk is opened; only an ended one, if any, is reported.
            if (!walking) return ended;

            // A walk that just ended opens straight into a new one from here, so a change of goal
            // loses no samples.
            if (!_open)
            {
                _open = true;
                _from = at;
                _goal = goal;
                _started = time;
                _trace = new WalkTrace();
            }
            _trace.Add(time, at, nearDoor);
            _last = at;
            _lastTime = time;
            return ended;
        }

        private WalkEnd End(Vec3 at, bool reached)
        {
            return new WalkEnd
            {
                From = _from, Goal = _goal, At = at,
                Walked = _trace.Walked,
                Straight = Flat(_from, _goal),
                LongestStop = _trace.LongestStop,
                Seconds = _lastTime - _started,
                Reached = reached,
                StoodStill = _trace.LongestStop > StillAllowed,
            };
        }

        internal static float Flat(Vec3 a, Vec3 b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }
    }
}
