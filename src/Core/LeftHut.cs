/*
 * Keeps a short-lived memory of the hut walls a body just left, so that HutWay.Next steers its
 * next moves round them rather than straight through. Left records the walls, the goal and the
 * time. Next is then called each step, and it drops the walls once the time is up, the goal moves,
 * the body is well clear, or the way already leads straight to the goal. One instance holds one
 * body's memory.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// What one body remembers about the hut it just stepped out of, so the walk to
    /// where it really is goes round the walls rather than through them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Held for twenty seconds only, and only while the goal stays where it was and the
    /// body is still near the walls.
    /// </para>
    /// </remarks>
    public sealed class LeftHut
    {
        /// <summary>How long a wall is walked round before it is believed again.</summary>
        public const double ForSeconds = 20;

        /// <summary>How close the goal has to stay to the one recorded, in metres.</summary>
        public const float SameGoal = 1.5f;

        /// <summary>How far past its walls a body has to have got before it is left to walk straight to its goal.</summary>
        public const float AwayFrom = 10f;

        Footprint _walls;
        Vec3 _goal;
        double _at;

        /// <summary>
        /// Records a step out of a hut. The walls are held only when neither the body nor
        /// the goal is inside them.
        /// </summary>
        public void Left(Footprint walls, Vec3 me, Vec3 goal, double now)
        {
            // When the body or its goal is inside the walls, nothing is held and Next passes the
            // goal straight through. The goal and time are recorded either way.
            bool held = walls != null && !walls.Contains(me) && !walls.Contains(goal);
            _walls = held ? walls : null;
            _goal = goal;
            _at = now;
        }

        /// <summary>
        /// What to walk toward instead of the goal, while the walls still matter.
        /// </summary>
        /// <remarks>
        /// Always the goal when nothing is held.
        /// </remarks>
        public Vec3 Next(Vec3 me, Vec3 goal, double now)
        {
            if (_walls == null) return goal;
            float dx = goal.X - _goal.X, dz = goal.Z - _goal.Z;
            // Let go once the time is up, the goal has moved, or the body is well clear of the walls.
            float ix = me.X - _walls.Centre.X, iz = me.Z - _walls.Centre.Z;
            // Clear means farther from the footprint's centre than its larger half-size plus
            // AwayFrom. A hut 4 by 6 m across (halves 2 and 3) is let go past 13 m.
            float away = Math.Max(_walls.HalfX, _walls.HalfZ) + AwayFrom;
            if (now - _at > ForSeconds || dx * dx + dz * dz > SameGoal * SameGoal
                || ix * ix + iz * iz > away * away)
            {
                _walls = null;
                return goal;
            }
            Vec3 step = HutWay.Next(me, goal, _walls);
            // Once the way leads straight to the goal, the walls are no longer needed.
            if (Math.Abs(step.X - goal.X) < 0.01f && Math.Abs(step.Z - goal.Z) < 0.01f) _walls = null;
            return step;
        }

        /// <summary>True while a wall is still being walked round.</summary>
        public bool Active { get { return _walls != null; } }

        /// <summary>Drops what it remembered, which is what makes it one pass.</summary>
        public void Forget() { _walls = null; }
    }
}
