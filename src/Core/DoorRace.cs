/*
 * Compares how long a settler takes to reach a refuge with how long the chaser takes to come
 * within reach of it. GetsIn aims at a spot OpenFrom outside the door and adds DoorSeconds for
 * opening it. GetsTo aims at the shelter point and measures the chaser against
 * FleeTracker.ClearFor. Races and StillAbout decide whether a blow and a fleeing settler are worth
 * that reckoning.
 */
namespace VikingColonies.Core
{
    using System;

    // Whether a fleeing settler wins the race to a hut's door, or to a shelter, ahead of what
    // chases them.
    public static class DoorRace
    {
        public const float DoorSeconds = 2f;
        public const float SpareSeconds = 1f;
        public const float OpenFrom = 1.5f;
        public const float MinReach = 2f;
        public const float MaxReach = 9f;
        public const float RacingBlow = 0.5f;
        public const float FarWatch = 40f;

        // Whether a blow is worth racing from: an unknown blow or health, or one that takes at
        // least RacingBlow of the health left.
        public static bool Races(float blow, float health)
        {
            // A blow of 30 against health 50 races, since 30 ≥ 25; a blow or health of 0 races
            // too.
            return blow <= 0f || health <= 0f || blow >= health * RacingBlow;
        }

        // Whether a fleeing settler is still worth watching: alive and no further than FarWatch.
        public static bool StillAbout(bool fleeing, bool alive, float distance)
        {
            return fleeing && alive && distance <= FarWatch;
        }

        // How far the settler has to go to the door: to the spot in front of it, plus how far they
        // stand on the door's inward side.
        public static float WayToDoor(GroundPoint me, Refuge hut)
        {
            GroundPoint open = OpenSpot(hut);
            float straight = ColonyRules.Distance(me, open);
            // behind projects the settler's offset from the door onto Inward. It is positive when
            // the settler stands on the inward side, and is then added as extra way round; on the
            // outer side it adds nothing.
            float behind = (me.X - hut.Door.X) * hut.Inward.X + (me.Z - hut.Door.Z) * hut.Inward.Z;
            return straight + Math.Max(0f, behind);
        }

        // Whether the settler reaches the door and gets it open, with spare seconds to spare,
        // before the chaser is within reach of the spot in front of it.
        public static bool GetsIn(GroundPoint me, Refuge hut, Chaser chaser, float spareSeconds)
        {
            // A chaser at 0.01 m/s or slower never wins, which also keeps the division below away
            // from zero.
            if (chaser.Speed <= 0.01f)
            {
                return true;
            }

            // Settler speed is floored at 0.5 m/s. A 10 m way at 5 m/s takes 2 s, plus 2 for the
            // door and 1 spare, for 5 s. A chaser 20 m from the spot with reach 2 at 4 m/s needs
            // 4.5 s, so the settler doesn't get in.
            float mine = WayToDoor(me, hut) / Math.Max(chaser.MySpeed, 0.5f) + DoorSeconds + spareSeconds;
            float theirs = Math.Max(0f, ColonyRules.Distance(chaser.At, OpenSpot(hut)) - chaser.Reach) / chaser.Speed;
            // A chaser already within reach of the spot counts 0 s; a tie counts for the settler.
            return mine <= theirs;
        }

        // Whether the settler reaches the shelter, with spare seconds to spare, before the chaser
        // is within its clear distance of it.
        public static bool GetsTo(GroundPoint me, GroundPoint shelter, Chaser chaser, float spareSeconds)
        {
            if (chaser.Speed <= 0.01f)
            {
                return true;
            }

            // The same reckoning as GetsIn, aimed at the shelter point and without door time.
            float mine = ColonyRules.Distance(me, shelter) / Math.Max(chaser.MySpeed, 0.5f) + spareSeconds;
            float theirs = Math.Max(0f, ColonyRules.Distance(chaser.At, shelter) - FleeTracker.ClearFor(chaser.Reach)) / chaser.Speed;
            return mine <= theirs;
        }

        // The spot in front of the door, OpenFrom outside it.
        private static GroundPoint OpenSpot(Refuge hut)
        {
            // Inward points into the hut, so subtracting it puts the spot 1.5 m outside the door.
            return new GroundPoint(hut.Door.X - hut.Inward.X * OpenFrom, hut.Door.Z - hut.Inward.Z * OpenFrom);
        }
    }
}
