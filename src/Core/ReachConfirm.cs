/*
 * Decides whether a villager counts as having reached a chest or station. ReachRules gives each
 * kind its stop distance, and turns arrival, door use, being stuck, distance and walls into a
 * ReachResult. ReachClock tells whether a goal is the same as the last one, and resets its
 * StuckDetector when the goal changes.
 */
using System;

namespace VikingColonies.Core
{
    public struct ReachRow
    {
        public readonly float Stop;

        public readonly bool FloorsCount;

        public ReachRow(float stop, bool floorsCount)
        {
            Stop = stop;
            FloorsCount = floorsCount;
        }
    }

    public static class ReachRules
    {
        /// <summary>
        /// Throws ArgumentOutOfRangeException for a kind that has no row.
        /// </summary>
        public static ReachRow For(ReachKind kind)
        {
            switch (kind)
            {
                case ReachKind.CarryChest: return CarryChestRow;
                case ReachKind.Station: return StationRow;
                case ReachKind.CookStation: return CookStationRow;
                case ReachKind.Chest: return ChestRow;
                default: throw new ArgumentOutOfRangeException("kind", kind, "a kind with no row");
            }
        }

        private static readonly ReachRow ChestRow = new ReachRow(2.5f, false);
        private static readonly ReachRow CarryChestRow = new ReachRow(2.5f, true);
        private static readonly ReachRow StationRow = new ReachRow(3f, false);
        private static readonly ReachRow CookStationRow = new ReachRow(2f, false);

        /// <summary>
        /// Arrival wins, and a villager going through a door is always on the way. Past that,
        /// MoveRules.DeliverFromHere decides whether delivering from here is allowed, and a wall in
        /// between then turns it to Walled.
        /// </summary>
        public static ReachResult Decide(bool arrived, bool usingDoor, bool stuck,
                                         float distance, bool wallBetween)
        {
            if (arrived) return ReachResult.There;
            if (usingDoor) return ReachResult.OnTheWay;
            if (!MoveRules.DeliverFromHere(stuck, distance)) return ReachResult.OnTheWay;
            return wallBetween ? ReachResult.Walled : ReachResult.FromHere;
        }

        /// <summary>
        /// Only There and FromHere allow taking; Walled and OnTheWay don't.
        /// </summary>
        public static bool MayTake(ReachResult result)
            => result == ReachResult.There || result == ReachResult.FromHere;

        public static bool ResetsStuck(bool arrived, bool usingDoor)
            => arrived || usingDoor;
    }

    public sealed class ReachClock
    {
        public const float SameGoal = 0.5f;
        public const double Gap = 5d;

        public StuckDetector Stuck { get; } = new StuckDetector(0.5f, 10d);

        private float _x = float.NaN, _z;
        private double _lastAsked = double.NegativeInfinity;

        /// <summary>
        /// A goal within SameGoal of the stored point, asked again within Gap seconds of the last
        /// ask, is the same goal and keeps the stuck detector running. Anything else resets the
        /// detector and stores the new point. The stored point only moves on a reset, and the first
        /// call always resets because _x starts as NaN.
        /// </summary>
        public void For(float x, float z, double now)
        {
            float dx = x - _x, dz = z - _z;
            bool same = !float.IsNaN(_x) && dx * dx + dz * dz <= SameGoal * SameGoal
                        && now - _lastAsked <= Gap;
            _lastAsked = now;
            if (same) return;
            Stuck.Reset();
            _x = x;
            _z = z;
        }
    }
}
