/*
 * Works out where a lumberjack stands to chop a log lying between ground points a and b with the
 * given radius, using only X and Z. The settler's position is projected onto the log axis, and
 * Candidates places one spot on each side of that axis point at radius plus stand-off. Choose
 * picks between the two by ground height, then by distance. ReachFor and StandOff turn the tool's
 * attack range into a reach and a gap. InPlace, NewStance and StepOntoSpot decide whether the
 * settler is close enough, whether to choose a stance again and when to step onto the spot.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a lumberjack stands beside a log: within the tool's reach, clear of
    /// the surface, and on the lower side when the ground slopes.
    /// </summary>
    public static class LogStance
    {
        public const float Clearance = 1.2f;
        public const float LevelTolerance = 0.3f;
        public const float DefaultReach = 1.8f;
        public const float MinReach = 0.8f;
        public const float ReachMargin = 0.3f;
        public const float MinSurfaceGap = 0.1f;
        public const float MinStandOff = 0.3f;
        public const float RestanceDistance = 0.25f;
        public const float RestanceDegrees = 10f;

        /// <summary>How far along the axis from a to b the point nearest p lies, clamped to the log.</summary>
        public static float AxisParameter(GroundPoint a, GroundPoint b, GroundPoint p)
        {
            float axisX = b.X - a.X;
            float axisZ = b.Z - a.Z;
            float lengthSquared = axisX * axisX + axisZ * axisZ;
            // A log with almost no length on the ground maps every point to end a.
            if (lengthSquared < 1e-06f)
            {
                return 0f;
            }
            // Projection of p onto the axis as a fraction of its length. Example: a (0,0), b
            // (4,0), p (1,3) gives 4 / 16 = 0.25; points past either end are clamped to 0 or 1.
            float along = ((p.X - a.X) * axisX + (p.Z - a.Z) * axisZ) / lengthSquared;
            return Math.Max(0f, Math.Min(1f, along));
        }

        public static GroundPoint PointAt(GroundPoint a, GroundPoint b, float t)
        {
            return new GroundPoint(a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t);
        }

        public static float DistanceToSurface(GroundPoint a, GroundPoint b, float radius, GroundPoint p)
        {
            GroundPoint onAxis = PointAt(a, b, AxisParameter(a, b, p));
            // Distance from the nearest axis point minus the radius, floored at 0, so a point
            // inside the log's radius counts as touching the surface.
            return Math.Max(0f, ColonyRules.Distance(p, onAxis) - radius);
        }

        /// <summary>
        /// The two standing places on either side of the log, across its axis at the
        /// point nearest the settler.
        /// </summary>
        public static void Candidates(GroundPoint a, GroundPoint b, float radius, GroundPoint settler, float standOff, out GroundPoint first, out GroundPoint second)
        {
            GroundPoint onAxis = PointAt(a, b, AxisParameter(a, b, settler));
            float axisX = b.X - a.X;
            float axisZ = b.Z - a.Z;
            float length = (float)Math.Sqrt(axisX * axisX + axisZ * axisZ);

            float sideX;
            float sideZ;
            // A log with no length has no direction to cross, so the side direction points from
            // the axis point toward the settler instead.
            if (length < 0.001f)
            {
                sideX = settler.X - onAxis.X;
                sideZ = settler.Z - onAxis.Z;
                float away = (float)Math.Sqrt(sideX * sideX + sideZ * sideZ);
                if (away < 0.001f)
                {
                    // When the settler is on the axis point too, the +X direction is used so both
                    // spots are still defined.
                    sideX = 1f;
                    sideZ = 0f;
                }
                else
                {
                    sideX /= away;
                    sideZ /= away;
                }
            }
            else
            {
                // Perpendicular to the axis on the ground plane, normalised: the axis (x, z)
                // turned to (-z, x).
                sideX = -axisZ / length;
                sideZ = axisX / length;
            }

            float offset = radius + standOff;
            first = new GroundPoint(onAxis.X + sideX * offset, onAxis.Z + sideZ * offset);
            second = new GroundPoint(onAxis.X - sideX * offset, onAxis.Z - sideZ * offset);
        }

        /// <summary>The higher candidate when the two differ in height, else the nearer one.</summary>
        public static GroundPoint Choose(GroundPoint first, float firstHeight, GroundPoint second, float secondHeight, GroundPoint settler)
        {
            // A spot wins on height only when it is more than LevelTolerance above the other;
            // smaller differences count as level.
            if (firstHeight - secondHeight > LevelTolerance)
            {
                return first;
            }
            if (secondHeight - firstHeight > LevelTolerance)
            {
                return second;
            }
            // On level ground the spot nearer the settler wins, and the first one wins an exact
            // tie.
            return ColonyRules.Distance(settler, first) <= ColonyRules.Distance(settler, second) ? first : second;
        }

        public static float ReachFor(float attackRange)
        {
            // The negated comparison also sends NaN ranges to DefaultReach.
            if (!(attackRange > 0f))
            {
                return DefaultReach;
            }
            // Example: attack range 2.5 gives 2.2; a range of 1.0 would give 0.7, which is raised
            // to MinReach 0.8.
            return Math.Max(MinReach, attackRange - ReachMargin);
        }

        public static float StandOff(float reach)
        {
            // Reach minus MinReach and MinSurfaceGap, held between MinStandOff and Clearance.
            // Example: reach 1.8 gives 0.9; reach 2.2 gives 1.3, which is capped at 1.2.
            return Math.Max(MinStandOff, Math.Min(Clearance, reach - MinReach - MinSurfaceGap));
        }

        public static bool InPlace(float surfaceDistance, float reach)
        {
            // Both bounds are inclusive, so a settler exactly MinSurfaceGap from the surface or
            // exactly at reach is in place.
            return surfaceDistance >= MinSurfaceGap && surfaceDistance <= reach;
        }

        public static bool NewStance(bool haveStance, float movedSinceStance, float turnedSinceStance)
        {
            // A stance is chosen again when there is none yet, or when the log has moved more than
            // RestanceDistance or turned more than RestanceDegrees since it was chosen.
            return !haveStance || movedSinceStance > RestanceDistance || turnedSinceStance > RestanceDegrees;
        }

        public static bool StepOntoSpot(bool walkArrived, float toSpot)
        {
            // The spot is only taken once the walk has arrived and the spot is no more than 2.8
            // away.
            return walkArrived && toSpot <= 2.8f;
        }
    }
}
