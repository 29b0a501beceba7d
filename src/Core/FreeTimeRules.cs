/*
 * Pure rules for a settler's free time: a weighted random choice of activity and how long it
 * lasts, stepping outward to find a seat spot by a fire, telling a cook's fire apart, stand points
 * out of a doorway, and whether to walk the last steps to a seat. Callers pass in rolls in 0..1,
 * probes and measurements, and nothing here holds state. Pick relies on Weight and the fixed
 * s_order, which together cut the roll range into slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class FreeTimeRules
    {
        public const float Radius = 15f;
        public const float FireReach = 18f;
        public const float FireGap = 0.8f;
        public const float FireSitMin = 2f;
        public const float FireSitMax = 3f;
        public const float FireSpacing = 1f;
        public const float ChatRange = 20f;
        public const float ChatGap = 1.3f;
        public const float LookAtPlayer = 6f;
        public const float SeatNearPlayer = 0.5f;
        public const float FireNearSeat = 6f;
        public const float SitFrom = 1.3f;
        public const float SitAcrossMax = 4f;
        public const float SeatSpot = 0.7f;
        public const float SitAcrossSlack = 1.3f;
        public const float OverFire = 1f;
        public const float LastStepsReach = 2.8f;
        public const float LastStepsSeconds = 5f;
        public const float LastStepsStallSeconds = 1.5f;
        public const float LastStepsDone = 0.3f;
        public const float LastStepsHeight = 1f;
        public const float TestSeatRetrySeconds = 1f;

        /// <summary>
        /// Radii tried by ChooseSeatSpot, closest first.
        /// </summary>
        private static readonly float[] s_seatSpotSteps = { SeatSpot, 1f, SitFrom, 1.6f, 1.9f, 2.2f, 2.5f };

        /// <summary>
        /// Reach plus FireGap, but never under 2: a reach of 0.5 gives 2, and a reach of 1.5 gives
        /// 2.3.
        /// </summary>
        public static float FeedDistance(float fireReach) => Math.Max(2f, fireReach + FireGap);

        /// <summary>
        /// Same threshold as FeedDistance but without the floor of 2, so a spot exactly at reach
        /// plus FireGap is not too near.
        /// </summary>
        public static bool SeatSpotTooNearFire(float fromFire, float fireReach) => fromFire < fireReach + FireGap;

        /// <summary>
        /// The home distance bound is inclusive, so a fire exactly FireReach from home is still
        /// tended.
        /// </summary>
        public static bool Tends(bool tendFires, bool freeTime, bool infiniteFuel, float fromNearestHome)
            => tendFires && freeTime && !infiniteFuel && fromNearestHome <= FireReach;

        /// How close to a fire a spot may be before it is too near.
        public const float FireClearance = 1.6f;

        /// True when the spot is closer to any fire than the clearance.
        public static bool TooNearAFire(GroundPoint spot, IEnumerable<GroundPoint> fires) =>
            fires != null && fires.Any(f =>
                Math.Sqrt((f.X - spot.X) * (f.X - spot.X) + (f.Z - spot.Z) * (f.Z - spot.Z)) < FireClearance);

        public static IEnumerable<float> SeatSpotSteps() => s_seatSpotSteps;

        public static float ChooseSeatSpot(Func<float, SeatSpotKind> at, out float reach)
            => ChooseSeatSpot(at, out reach, out _);

        /// <summary>
        /// Probes each radius in turn: Clear returns that radius, Solid ends the search, and any
        /// other kind moves on to the next radius. Reach is SitFrom at the closest step, otherwise
        /// the radius plus SitFrom capped at SitAcrossMax: 1.6 gives 2.9, and 2.5 gives 3.8.
        /// </summary>
        public static float ChooseSeatSpot(Func<float, SeatSpotKind> at, out float reach, out bool clear)
        {
            foreach (float radius in s_seatSpotSteps)
            {
                var kind = at(radius);
                if (kind == SeatSpotKind.Clear)
                {
                    reach = radius <= SeatSpot ? SitFrom : Math.Min(SitAcrossMax, radius + SitFrom);
                    clear = true;
                    return radius;
                }
                if (kind == SeatSpotKind.Solid)
                {
                    break;
                }
            }
            // Nothing was clear before a solid spot or the last step, so this returns the closest
            // spot with clear set to false.
            reach = SitFrom;
            clear = false;
            return SeatSpot;
        }

        /// <summary>
        /// Any station within OverFire of the fire on X and Z makes it a cook's fire. Squared
        /// distances are compared, so no square root is taken, and height is ignored.
        /// </summary>
        public static bool IsCooksFire(GroundPoint fire, IEnumerable<GroundPoint> stationsOverFires)
        {
            if (stationsOverFires == null)
            {
                return false;
            }
            foreach (var station in stationsOverFires)
            {
                float dx = station.X - fire.X, dz = station.Z - fire.Z;
                if (dx * dx + dz * dz <= OverFire * OverFire)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsCooksStation(bool needsFire, bool inMeadHall) => needsFire && inMeadHall;

        /// <summary>
        /// A weight of zero rules an activity out; Stroll always has weight.
        /// </summary>
        public static int Weight(Leisure leisure, LeisureChoices choices)
        {
            switch (leisure)
            {
                case Leisure.Seat: return choices.Seat ? 3 : 0;
                case Leisure.Fire: return choices.Fire ? 3 : 0;
                case Leisure.Chat: return choices.Partner ? 2 : 0;
                case Leisure.Stroll: return 1;
                case Leisure.SitDown: return choices.Wet ? 0 : 1;
                case Leisure.TendFire: return choices.Tend ? 5 : 0;
                case Leisure.CarryStock: return choices.Carry ? 4 : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Order in which the weights are laid end to end; changing it changes which activity a
        /// given roll selects.
        /// </summary>
        private static readonly Leisure[] s_order =
 { Leisure.TendFire, Leisure.CarryStock, Leisure.Seat, Leisure.Fire, Leisure.Chat, Leisure.Stroll, Leisure.SitDown };

        public static IReadOnlyList<Leisure> Order => s_order;

        /// <summary>Weight for a character: the trait adjusts the plain weight when one is given.</summary>
        public static int WeightFor(Leisure leisure, LeisureChoices choices, Trait? trait)
            => trait.HasValue ? Traits.LeisureWeight(trait.Value, leisure, Weight(leisure, choices)) : Weight(leisure, choices);

        public static Leisure Pick(LeisureChoices choices, double roll) => Pick(choices, roll, null);

        /// <summary>
        /// Sums the weights, scales the clamped roll by the total, then walks s_order until the
        /// running sum exceeds the target. Example with Seat and Fire chosen, not wet and no trait:
        /// the weights are 3, 3, 1 and 1, for a total of 8. A roll of 0.5 gives a target of 4,
        /// which is past Seat at 3 and inside Fire at 6, so Fire is picked. Returns None when all
        /// weights are zero.
        /// </summary>
        public static Leisure Pick(LeisureChoices choices, double roll, Trait? trait)
        {
            int Weighed(Leisure l) => WeightFor(l, choices, trait);
            int total = 0;
            foreach (var leisure in s_order)
            {
                total += Weighed(leisure);
            }
            if (total == 0)
            {
                return Leisure.None;
            }
            double target = Clamp(roll) * total;
            int running = 0;
            Leisure last = Leisure.None;
            foreach (var leisure in s_order)
            {
                int weight = Weighed(leisure);
                if (weight == 0)
                {
                    continue;
                }
                running += weight;
                last = leisure;
                if (target < running)
                {
                    return leisure;
                }
            }
            // Reached only if rounding leaves the target at or past the final sum.
            return last;
        }

        /// <summary>
        /// 30 to 90 seconds across the roll.
        /// </summary>
        public static float ChoiceSeconds(double roll) => (float)(30.0 + 60.0 * Clamp01(roll));

        /// <summary>
        /// Seat and Fire last 40 to 90 seconds, Chat 30 to 50, Stroll 5 to 10 and SitDown 30 to 60;
        /// TendFire, CarryStock and any other value give 0.
        /// </summary>
        public static float DoSeconds(Leisure leisure, double roll)
        {
            double t = Clamp01(roll);
            switch (leisure)
            {
                case Leisure.Seat:
                case Leisure.Fire:
                    return (float)(40.0 + 50.0 * t);
                case Leisure.Chat:
                    return (float)(30.0 + 20.0 * t);
                case Leisure.Stroll:
                    return (float)(5.0 + 5.0 * t);
                case Leisure.SitDown:
                    return (float)(30.0 + 30.0 * t);
                default:
                    return 0f;
            }
        }

        public static float GestureEverySeconds(double roll) => (float)(4.0 + 3.0 * Clamp01(roll));

        private static readonly float[] s_doorStepAngles = { 0f, 45f, -45f, 90f, -90f };

        /// <summary>
        /// Places points at clearance plus 1 from the door on the settler's side: straight out
        /// first, then 45 and 90 degrees either way. A clearance of 3 gives points 4 away. A
        /// settler standing on the door itself is treated as lying along +X.
        /// </summary>
        public static IReadOnlyList<GroundPoint> StepsClearOfDoor(GroundPoint me, GroundPoint door, float clearance)
        {
            float dx = me.X - door.X, dz = me.Z - door.Z;
            float inDirection = (float)Math.Sqrt(dx * dx + dz * dz);
            if (inDirection < 0.01f)
            {
                dx = 1f;
                dz = 0f;
                inDirection = 1f;
            }
            dx /= inDirection;
            dz /= inDirection;

            float gap = clearance + 1f;
            var steps = new List<GroundPoint>();
            foreach (float swing in s_doorStepAngles)
            {
                double angle = swing * Math.PI / 180.0;
                float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                steps.Add(new GroundPoint(door.X + (dx * cos - dz * sin) * gap, door.Z + (dx * sin + dz * cos) * gap));
            }
            return steps;
        }

        public static bool WalkOnToSeatSpot(
            float toSpot,
            float heightOff,
            bool clearToSpot,
            float stepping,
            float sinceCloser)
        {
            // Every bound is inclusive except the lower distance bound: at LastStepsDone or closer
            // the settler has already arrived, so this returns false.
            return clearToSpot && Math.Abs(heightOff) <= LastStepsHeight
                && toSpot > LastStepsDone && toSpot <= LastStepsReach
                && stepping <= LastStepsSeconds && sinceCloser <= LastStepsStallSeconds;
        }

        /// <summary>
        /// Blocks a new choice only while the settler is kept for a test seat and less than one
        /// second has passed.
        /// </summary>
        public static bool MayChooseAgain(float sinceLastChoice, bool keptToTestSeat)
            => !keptToTestSeat || sinceLastChoice >= 1f;

        public static bool IsFreeWait(string status)
        {
            // Needs an exact, case-sensitive match against s_freeWaits; null is never a free wait.
            return status != null && (Array.IndexOf(s_freeWaits, status) >= 0);
        }

        private static readonly string[] s_freeWaits = {
            "$vc_status_jobless",
            "$vc_status_no_trees",
            "$vc_status_trees_by_buildings",
            "$vc_status_crops_growing",
            "$vc_status_nothing_to_pick",
            "$vc_status_no_work",
        };

        /// <summary>
        /// Keeps the roll under 1 so Pick's target stays below the total; negative rolls become 0.
        /// </summary>
        private static double Clamp(double roll) => roll < 0.0 ? 0.0 : (roll >= 1.0 ? 0.9999999 : roll);
        /// <summary>
        /// Unlike Clamp, this lets 1 through, so durations can reach the top of their range.
        /// </summary>
        private static double Clamp01(double roll) => roll < 0.0 ? 0.0 : (roll > 1.0 ? 1.0 : roll);
    }
}
