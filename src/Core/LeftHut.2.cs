using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Remembers the hut a leg set out round, so that the way to the goal is led round its walls
    /// for a while: until the leg is too old, the goal moves or the colonist is far from the hut.
    /// </summary>
    public sealed class LeftHut
    {
        /// <summary>How long a leg is led round the hut.</summary>
        public const double ForSeconds = 20.0;

        /// <summary>How far the goal may move and still be the same goal.</summary>
        public const float SameGoal = 1.5f;

        /// <summary>How far beyond the hut's extent the colonist may go before the hut is forgotten.</summary>
        public const float AwayFrom = 10f;

        private Footprint _walls;
        private Vec3 _goal;
        private double _at;

        /// <summary>
        /// On setting out: the hut's walls, where the colonist stands and the goal. The walls are kept
        /// only when neither the colonist nor the goal lies inside them.
        /// </summary>
        public void Left(Footprint walls, Vec3 me, Vec3 goal, double now)
        {
            // Despite its name, inside holds when both the colonist and the goal are outside the
            // walls.
            bool inside = walls != null && !walls.Contains(me) && !walls.Contains(goal);
            _walls = inside ? walls : null;
            // The goal and time are recorded even when the walls are dropped.
            _goal = goal;
            _at = now;
        }

        /// <summary>
        /// The next point to walk to on a leg that set out at <see cref="Left"/>: the next point of
        /// <see cref="HutWay.Next"/>. Forgets the hut once the leg is stale, the goal has moved or the
        /// colonist is far away, and on reaching the goal.
        /// </summary>
        public Vec3 Next(Vec3 me, Vec3 goal, double now)
        {
            if (_walls == null) return goal;
            float moved = goal.X - _goal.X, movedZ = goal.Z - _goal.Z;
            float awayX = me.X - _walls.Centre.X, awayZ = me.Z - _walls.Centre.Z;
            // The test is a circle around the centre, with the larger half-width plus AwayFrom as
            // its radius.
            float walls = Math.Max(_walls.HalfX, _walls.HalfZ) + AwayFrom;
            // Any one of age, a goal moved over 1.5, or distance from the hut drops it for good.
            if (now - _at > ForSeconds || moved * moved + movedZ * movedZ > SameGoal * SameGoal ||
                awayX * awayX + awayZ * awayZ > walls * walls) { _walls = null; return goal; }
            var point = HutWay.Next(me, goal, _walls);
            // Heading straight for the goal: the hut is no longer in the way.
            if (Math.Abs(point.X - goal.X) < 0.01f && Math.Abs(point.Z - goal.Z) < 0.01f) _walls = null;
            return point;
        }

        /// <summary>Forgets the hut.</summary>
        public void Forget() => _walls = null;
    }
}
