/*
 * Compares where a hut stands now against a stored place under four sets of tolerances. Each check
 * tests sideways distance on the Flat parts, height difference on Y, and heading difference
 * through TurnApart, and all three must pass. Same is the loose test and Exact the tight one.
 * Rested compares two successive reads, and HandsOver adds a time window. Rescan combines Same and
 * Exact with the caller's rested flag.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether where a hut stands now is still the same place it was scanned from, as plain
    /// numbers so the rule does not depend on Unity and a test can hold it to the exact values.
    /// </summary>
    public static class HouseSpot
    {
        /// <summary>How far the hut may sit from where the scan found it, sideways.</summary>
        public const float RescanMove = 0.5f;
        /// <summary>The same tolerance as a turn, in degrees.</summary>
        public const float RescanTurn = 5f;
        /// <summary>How far the hut may sit from where the scan found it, in height.</summary>
        public const float RescanRise = 1f;

        /// <summary>The tolerances for a placement to count as handing over a noted hut.</summary>
        public const float HandOverMove = 0.1f;
        public const float HandOverTurn = 1f;
        public const float HandOverRise = 0.5f;

        /// <summary>How long after the note the placement may land for the two to be read as one act.</summary>
        public const double HandOverSeconds = 10;

        /// <summary>The tolerances below which two reads of an unmoved thing are the same place.</summary>
        public const float ClickMove = 0.1f;
        public const float ClickRise = 0.1f;
        public const float ClickTurn = 2f;

        /// <summary>The tolerances for a still hand between two reads.</summary>
        public const float RestMove = 0.02f;
        public const float RestTurn = 0.5f;

        /// <summary>
        /// Example: 0.4 m sideways, 0.8 m higher and turned 4 degrees counts as the same place; 0.6
        /// m sideways does not.
        /// </summary>
        public static bool Same(Vec3 a, float yawA, Vec3 b, float yawB)
        {
            return Vec3.Distance(a.Flat, b.Flat) <= RescanMove
                && Math.Abs(a.Y - b.Y) <= RescanRise
                && TurnApart(yawA, yawB) <= RescanTurn;
        }

        /// <summary>Whether a placement is the hut that was just noted: placed within
        /// <see cref="HandOverSeconds"/> of the note, at the noted place and heading.</summary>
        public static bool HandsOver(Vec3 noted, float yawNoted, double notedAt, Vec3 placed, float yawPlaced, double now)
        {
            // A placement timed before the note gives a negative wait and never hands over.
            double waited = now - notedAt;
            return waited >= 0 && waited <= HandOverSeconds
                && Vec3.Distance(noted.Flat, placed.Flat) <= HandOverMove
                && Math.Abs(noted.Y - placed.Y) <= HandOverRise
                && TurnApart(yawNoted, yawPlaced) <= HandOverTurn;
        }

        /// <summary>Whether two spots are the same place up to the noise the game shows when
        /// nothing has moved.</summary>
        public static bool Exact(Vec3 a, float yawA, Vec3 b, float yawB)
        {
            return Vec3.Distance(a.Flat, b.Flat) <= ClickMove
                && Math.Abs(a.Y - b.Y) <= ClickRise
                && TurnApart(yawA, yawB) <= ClickTurn;
        }

        /// <summary>Whether the hut has stayed still between two reads.</summary>
        public static bool Rested(Vec3 at, float yaw, Vec3 last, float lastYaw)
        {
            // Unlike the other checks, this one measures full 3D distance, so a 2 cm drop alone
            // breaks the rest.
            return Vec3.Distance(at, last) <= RestMove && TurnApart(yaw, lastYaw) <= RestTurn;
        }

        /// <summary>Whether the hut needs a rescan: it is no longer at the same place, or it has
        /// come to rest somewhere not exactly where it was scanned.</summary>
        public static bool Rescan(Vec3 at, float yaw, Vec3 spot, float spotYaw, bool rested)
        {
            // Example: a hut 0.3 m from its scan spot passes Same but fails Exact (0.3 > 0.1). It
            // asks for a rescan only once rested is true, so it is not rescanned while still
            // moving.
            return !Same(at, yaw, spot, spotYaw) || (rested && !Exact(at, yaw, spot, spotYaw));
        }

        /// <summary>The smaller turn between two headings, in degrees. A non-finite heading reads
        /// as turned 180 degrees, so it never passes a "turned no more than" test.</summary>
        public static float TurnApart(float a, float b)
        {
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsInfinity(a) || float.IsInfinity(b)) return 180f;
            // Example: 350 and 10 differ by 340, which folds to 20. -270 and 90 differ by 360,
            // which folds to 0.
            double difference = Math.Abs((double)a - (double)b) % 360.0;
            return (float)(difference > 180.0 ? 360.0 - difference : difference);
        }
    }
}
