using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where to stand beside a log to work on it: one of the two points either side of its axis,
    /// at the log's radius plus a stand-off.
    /// </summary>
    public static class LogStance
    {
        /// <summary>The largest stand-off from a log's surface.</summary>
        public const float Clearance = 1.2f;

        /// <summary>How much higher one candidate may lie than the other before the higher one is
        /// taken outright.</summary>
        public const float LevelTolerance = 0.3f;

        /// <summary>The reach of a body with no weapon at all.</summary>
        public const float DefaultReach = 1.8f;

        /// <summary>The shortest reach, however short a weapon's range is.</summary>
        public const float MinReach = 0.8f;

        /// <summary>How much is taken off a weapon's range for the reach.</summary>
        public const float ReachMargin = 0.3f;

        /// <summary>How close to the surface a body must stay at least.</summary>
        public const float MinSurfaceGap = 0.1f;

        /// <summary>The smallest stand-off from a log's surface.</summary>
        public const float MinStandOff = 0.3f;

        /// <summary>Where a point lies along a segment: 0 at its first end, 1 at its second, clamped.</summary>
        public static float AxisParameter(GroundPoint a, GroundPoint b, GroundPoint p)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float lengthSquared = dx * dx + dz * dz;
            // A segment of almost no length gives 0, its first end.
            if (lengthSquared < 1e-6f) return 0f;
            float t = ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / lengthSquared;
            return Math.Max(0f, Math.Min(1f, t));
        }

        public static GroundPoint PointAt(GroundPoint a, GroundPoint b, float t) =>
            new GroundPoint(a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t);

        /// <summary>How far a point lies from the log's surface, never below zero.</summary>
        public static float DistanceToSurface(GroundPoint a, GroundPoint b, float radius, GroundPoint p)
        {
            var along = PointAt(a, b, AxisParameter(a, b, p));
            return Math.Max(0f, ColonyRules.Distance(p, along) - radius);
        }

        public static void Candidates(GroundPoint a, GroundPoint b, float radius, GroundPoint settler, float standOff, out GroundPoint first, out GroundPoint second)
        {
            // The stance faces the point on the axis nearest the settler.
            var along = PointAt(a, b, AxisParameter(a, b, settler));
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            float sideX, sideZ;
            if (length < 0.001f)
            {
                // A log with no length along the ground: stand on either side of it along the
                // way from it to the settler.
                sideX = settler.X - along.X;
                sideZ = settler.Z - along.Z;
                float away = (float)Math.Sqrt(sideX * sideX + sideZ * sideZ);
                // With the settler standing on the log's point, the sides default to along X.
                if (away < 0.001f) { sideX = 1f; sideZ = 0f; }
                else { sideX /= away; sideZ /= away; }
            }
            else
            {
                // The perpendicular to the axis on the ground, so both candidates lie squarely
                // beside it.
                sideX = -dz / length;
                sideZ = dx / length;
            }
            // Candidates lie radius plus standOff from the axis, standOff off the surface.
            float gap = radius + standOff;
            first = new GroundPoint(along.X + sideX * gap, along.Z + sideZ * gap);
            second = new GroundPoint(along.X - sideX * gap, along.Z - sideZ * gap);
        }

        public static GroundPoint Choose(GroundPoint first, float firstHeight, GroundPoint second, float secondHeight, GroundPoint settler)
        {
            // The higher candidate wins outright only when higher by more than LevelTolerance.
            if (firstHeight - secondHeight > LevelTolerance) return first;
            if (secondHeight - firstHeight > LevelTolerance) return second;
            // Two candidates of about the same height are settled by the nearer, the first on a tie.
            return ColonyRules.Distance(settler, first) <= ColonyRules.Distance(settler, second) ? first : second;
        }

        public static float ReachFor(float attackRange)
        {
            // Zero, a negative and NaN range all give the default reach.
            if (!(attackRange > 0f)) return DefaultReach;
            // A range of 2 gives a reach of 1.7; one of 0.5 is raised to 0.8.
            return Math.Max(MinReach, attackRange - ReachMargin);
        }

        /// <summary>How far off the surface to stand for a reach, between <see cref="MinStandOff"/>
        /// and <see cref="Clearance"/>.</summary>
        public static float StandOff(float reach) =>
            Math.Max(MinStandOff, Math.Min(Clearance, reach - MinReach - MinSurfaceGap));

        /// <summary>Whether a body stands where its blows land: not too close to the surface, and within reach.</summary>
        public static bool InPlace(float surfaceDistance, float reach) =>
            surfaceDistance >= MinSurfaceGap && surfaceDistance <= reach;
    }
}
