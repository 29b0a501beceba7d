/*
 * Pure functions for where a settler's head points. They cover lane offsets and glance timing and
 * angles drawn from random numbers the caller supplies in 0..1. They also give a per-frame glance
 * step and decide whether the player is near and far enough in front to be looked at. A settler
 * already looking gets 1 m and 10° more reach, so the choice does not flicker at the edge. Bearing
 * gives the angle HeadTurns tests, and Turn rotates a facing by a lane or glance angle.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>Where a settler glances and when he turns his head to the player, kept where the tests can see it.</summary>
    public static class WatchLook
    {
        /// <summary>How far each lane turns off dead ahead, and the most it turns.</summary>
        public const float SideStep = 30f;
        public const float MostSide = 60f;

        /// <summary>Picks under this leave the head looking straight ahead.</summary>
        public const double BackHome = 1.0 / 3.0;

        /// <summary>A lane's turn from dead ahead: steps of 30 degrees, alternating sides, up to 60. Place 0 stays dead ahead.</summary>
        public static float SideAngle(int place)
        {
            if (place <= 0)
            {
                return 0;
            }
            // Example: places 1 and 2 give +30 and -30, places 3 and 4 give +60 and -60, and place
            // 5 would be ring 3, or 90, capped to +60.
            int ring = (place + 1) / 2;
            return (place % 2 == 1 ? 1f : -1f) * Math.Min(MostSide, SideStep * ring);
        }

        /// <summary>The widest a glance turns the head, and the shortest and longest wait between glances.</summary>
        public const float MostGlance = 60f;
        public const float GlanceShortest = 8f;
        public const float GlanceLongest = 25f;

        /// <summary>The pause before the next glance, between the shortest and the longest.</summary>
        public static float GlanceWait(double r)
        {
            // r is clamped to 0..1; example: 0.5 gives 8 + 17 * 0.5 = 16.5 s.
            return (float)(GlanceShortest + (GlanceLongest - GlanceShortest) * Clamp01(r));
        }

        /// <summary>The degrees a glance turns the head; none when the pick falls under <see cref="BackHome"/>.</summary>
        public static float Glance(double pick, double r)
        {
            // Example: any pick under 1/3 gives 0. Otherwise r = 0 gives -60, r = 0.5 gives 0 and
            // r = 1 gives +60.
            return pick < BackHome ? 0 : (float)(-MostGlance + 2 * MostGlance * Clamp01(r));
        }

        /// <summary>What a waiting glance does this frame.</summary>
        public enum GlanceStep
        {
            Hold,
            Draw,
            Restart,
        }

        public static GlanceStep NextGlance(bool headJustLetGo, bool restartedThisGlance, float now, float glanceAt)
        {
            // A restart wins when the head has just let go and has not restarted during this
            // glance; otherwise the glance draws once its time is reached.
            return headJustLetGo && !restartedThisGlance ? GlanceStep.Restart : now >= glanceAt ? GlanceStep.Draw : GlanceStep.Hold;
        }

        /// <summary>A bearing rotated clockwise by the given degrees.</summary>
        public static void Turn(float x, float z, float degrees, out float tx, out float tz)
        {
            double r = degrees * Math.PI / 180;
            double c = Math.Cos(r);
            double s = Math.Sin(r);
            // Example: the bearing (0, 1) turned 90 degrees becomes (1, 0), which is clockwise
            // seen from above with +Z ahead and +X to the right.
            tx = (float)(x * c + z * s);
            tz = (float)(z * c - x * s);
        }

        /// <summary>Whether the player is near enough to be noticed: 6 m, with a metre more for a settler already looking, so he does not bounce across the threshold.</summary>
        public static bool NoticesPlayer(float distance, bool alreadyLooking = false)
        {
            // KeepPlayer, declared below, is 1, so the radius is 6 m, or 7 m for a settler already
            // looking.
            float radius = 6f + (alreadyLooking ? KeepPlayer : 0);
            return distance <= radius;
        }

        /// <summary>The bearing the head turns to either way.</summary>
        public const float HeadReach = 90f;

        /// <summary>The same slack over the bearing for a settler already looking.</summary>
        public const float KeepHead = 10f;

        public static bool HeadTurns(float bearing, bool alreadyLooking = false)
        {
            // 90 degrees either way, or 100 degrees for a settler already looking.
            float reach = HeadReach + (alreadyLooking ? KeepHead : 0);
            return Math.Abs(bearing) <= reach;
        }

        /// <summary>Whether a settler turns his head to the player.</summary>
        public static bool HeadToPlayer(float distance, float bearing, bool alreadyLooking = false)
        {
            return NoticesPlayer(distance, alreadyLooking) && HeadTurns(bearing, alreadyLooking);
        }

        /// <summary>How far the player is off where a settler is facing, in -180..180 degrees, clockwise as seen from above; 0 is dead ahead and 180 straight behind.</summary>
        public static float Bearing(float hx, float hz, float dx, float dz)
        {
            // Atan2(x, z) measures from +Z toward +X, so the difference is the clockwise turn.
            // Example: facing (0, 1) with the player at (1, 0) gives 90, and the loops wrap the
            // result into (-180, 180].
            double b = (Math.Atan2(dx, dz) - Math.Atan2(hx, hz)) * 180 / Math.PI;
            while (b > 180) b -= 360;
            while (b <= -180) b += 360;
            return (float)b;
        }

        /// <summary>A step up or down of up to 2 m is one floor.</summary>
        public const float KeepPlayer = 1;
        public const float OtherFloor = 2;
        public static bool SameFloor(float rise)
        {
            // Inclusive, so a rise of exactly 2 m is still the same floor.
            return Math.Abs(rise) <= OtherFloor;
        }

        /// <summary>Beyond this from a tower, a rise no longer keeps a settler from reading the player.</summary>
        public const float TowerReach = 8;

        /// <summary>Whether the player is on the settler's level: the same floor, or far enough from a tower.</summary>
        public static bool OnTheirLevel(float rise, float fromTower)
        {
            // More than 8 m from a tower, any rise counts as on his level.
            return SameFloor(rise) || fromTower > TowerReach;
        }

        private static double Clamp01(double r)
        {
            if (r < 0)
            {
                return 0;
            }
            return r > 1 ? 1 : r;
        }
    }
}
