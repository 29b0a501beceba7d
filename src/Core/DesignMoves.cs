/*
 * Decides which pieces of a re-laid plan count as moved rather than rebuilt. Find walks two plans
 * of equal length in step. It gives up with an empty list on any prefab mismatch, or on a change
 * to a piece outside Movable. Otherwise it lists the movable pieces that changed more than their
 * height. OnTheGroundThere uses FitsGround and DesignDiff.SamePiece to spot a height-only change.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Telling a piece that was moved apart from one taken away and put up elsewhere.
    public static class DesignMoves
    {
        // How far a piece may be off in height and still count as standing where it was.
        public const float GroundFit = 1f;

        // A plan's height is kept where the ground is within this of it.
        public const float KeepHeight = 0.3f;

        // The pieces of a plan that were moved, compared with an older plan of the same
        // pieces in the same order. Indices into the new one; empty where the plans differ
        // in any prefab, or a piece that may not be moved has changed.
        public static List<int> Find(IReadOnlyList<PlannedPiece> oldPlan, IReadOnlyList<PlannedPiece> newPlan)
        {
            var moved = new List<int>();
            if (oldPlan == null || newPlan == null || oldPlan.Count != newPlan.Count)
            {
                return moved;
            }
            for (int i = 0; i < oldPlan.Count; i++)
            {
                PlannedPiece was = oldPlan[i];
                PlannedPiece now = newPlan[i];
                if (was.Prefab != now.Prefab)
                {
                    // Returning here discards any moves already found.
                    return new List<int>();
                }
                if (!was.IsValid || DesignDiff.Same(was, now))
                {
                    continue;
                }
                // A non-movable piece that changed empties the result, and a movable one is listed
                // unless only its height changed. Example: a beehive moved 3 m sideways is listed,
                // while one dropped 0.5 m in place is not.
                if (!Movable.Contains(now.Prefab) || !OnTheGroundThere(was, now))
                {
                    if (!Movable.Contains(now.Prefab))
                    {
                        return new List<int>();
                    }
                    moved.Add(i);
                }
            }
            return moved;
        }

        // Whether a height difference is within GroundFit.
        public static bool FitsGround(float off)
        {
            return off >= -GroundFit && off <= GroundFit;
        }

        // The plan's height where the ground is close to it, otherwise the ground's.
        public static float HeightAt(float design, float ground)
        {
            // Example: design 10 with ground 10.2 keeps 10, and ground 10.5 gives 10.5.
            return System.Math.Abs(ground - design) <= KeepHeight ? design : ground;
        }

        // Whether the piece only changed height: the same place over the ground, the same
        // turn, and within GroundFit in height.
        private static bool OnTheGroundThere(PlannedPiece was, PlannedPiece now)
        {
            // Uses the old x and z with the new y, so the distance measures only the horizontal
            // shift.
            var grounded = new Vec3(was.Position.X, now.Position.Y, was.Position.Z);
            return FitsGround(was.Position.Y - now.Position.Y)
                && DesignDiff.SamePiece(Vec3.Distance(grounded, now.Position), Quat.Angle(was.Rotation, now.Rotation));
        }

        // The prefabs that may be moved rather than taken down and put up.
        public static readonly HashSet<string> Movable = new HashSet<string>
        {
            "piece_beehive",
        };
    }
}
