/*
 * Compares an old and a new building plan piece by piece. Compare matches each new piece greedily
 * to the first unmatched old piece of the same prefab within SamePlace and SameTurn, giving three
 * index lists. FiresToTakeDown separately pairs a plan's fire spots with nearby fires one to one,
 * closest first, and names the fires left over.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // What changing a building plan does to what is already standing: which pieces are
    // kept, which are to be built, and which taken away.
    public sealed class DesignDiff
    {
        // Within this distance two pieces are at the same place.
        public const float SamePlace = 0.05f;

        // Within this many degrees two pieces have the same turn.
        public const float SameTurn = 2f;

        // Within this distance a fire counts as the fire at a spot.
        public const float FireNudge = 0.5f;

        // Whether a builder-placed fire of the same kind is the fire at the spot.
        public static bool SameFire(float distance, bool sameKind, bool builderPlaced)
        {
            return sameKind && builderPlaced && distance <= FireNudge;
        }

        // The fires near a plan's spots that are not matched to a spot, closest pairs
        // matched first; indices into fires.
        public static List<int> FiresToTakeDown(IReadOnlyList<Vec3> spots, IReadOnlyList<Vec3> fires)
        {
            // Every spot–fire pair within FireNudge is a candidate, so one fire may be reachable
            // from several spots, and one spot from several fires.
            var pairs = new List<int[]>();
            var gaps = new List<float>();
            bool[] reached = new bool[fires.Count];
            for (int s = 0; s < spots.Count; s++)
            {
                for (int i = 0; i < fires.Count; i++)
                {
                    float gap = Vec3.Distance(spots[s], fires[i]);
                    if (gap <= FireNudge)
                    {
                        pairs.Add(new[] { s, i });
                        gaps.Add(gap);
                        reached[i] = true;
                    }
                }
            }

            var order = new List<int>();
            for (int p = 0; p < pairs.Count; p++)
            {
                order.Add(p);
            }
            // Ties in gap fall back to pair index, spot-major then fire. List.Sort is not stable,
            // so without this tie-break equal gaps could be matched in an arbitrary order.
            order.Sort(delegate(int a, int b)
            {
                if (gaps[a] == gaps[b])
                {
                    return a.CompareTo(b);
                }
                return gaps[a].CompareTo(gaps[b]);
            });

            bool[] taken = new bool[spots.Count];
            bool[] keep = new bool[fires.Count];
            foreach (int p in order)
            {
                int s = pairs[p][0];
                int i = pairs[p][1];
                // Greedy one-to-one matching: each spot keeps at most one fire, and each fire
                // serves one spot. Example: fires 0.1 and 0.3 from one spot give pairs in that
                // order. The spot keeps the first, and the second is returned.
                if (!taken[s] && !keep[i])
                {
                    taken[s] = true;
                    keep[i] = true;
                }
            }

            var changed = new List<int>();
            for (int i = 0; i < fires.Count; i++)
            {
                // Fires more than FireNudge from every spot are never returned.
                if (reached[i] && !keep[i])
                {
                    changed.Add(i);
                }
            }
            return changed;
        }

        // Compares two plans: new pieces matched in the old plan are kept, the rest are to
        // be built, and valid old pieces left unmatched are taken away.
        public static DesignDiff Compare(
            IReadOnlyList<PlannedPiece> oldPlan, IReadOnlyList<PlannedPiece> newPlan)
        {
            var diff = new DesignDiff();
            bool[] found = new bool[oldPlan.Count];
            for (int i = 0; i < newPlan.Count; i++)
            {
                int same = -1;
                // An invalid new piece is never matched, so it always lands in Build.
                if (newPlan[i].IsValid)
                {
                    for (int j = 0; j < oldPlan.Count && same < 0; j++)
                    {
                        // found stops one old piece from matching two new ones: two identical new
                        // walls over one old wall give one Kept and one Build.
                        if (!found[j] && Same(oldPlan[j], newPlan[i]))
                        {
                            same = j;
                        }
                    }
                }
                if (same >= 0)
                {
                    found[same] = true;
                    diff.Kept.Add(i);
                }
                else
                {
                    diff.Build.Add(i);
                }
            }
            for (int j = 0; j < oldPlan.Count; j++)
            {
                // Invalid old pieces are never taken away, even when unmatched.
                if (!found[j] && oldPlan[j].IsValid)
                {
                    diff.TakeAway.Add(j);
                }
            }
            return diff;
        }

        // The same prefab at the same place and turn.
        public static bool Same(PlannedPiece a, PlannedPiece b)
        {
            // Prefab names must be exactly equal. The pieces must then lie within 0.05 in place
            // and 2 degrees in turn, both inclusive.
            return a.Prefab == b.Prefab && SamePiece(Vec3.Distance(a.Position, b.Position), Quat.Angle(a.Rotation, b.Rotation));
        }

        // Whether two pieces are the same building, from how far apart they are and how
        // different their turns.
        public static bool SamePiece(float distance, float angle)
        {
            return distance <= SamePlace && angle <= SameTurn;
        }

        // The new plan's pieces already standing.
        public List<int> Kept { get; } = new List<int>();

        // The new plan's pieces still to be built.
        public List<int> Build { get; } = new List<int>();

        // The old plan's pieces the new one does not have.
        public List<int> TakeAway { get; } = new List<int>();
    }
}
