using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // One place a newcomer could appear at.
    public struct ArrivalCandidate
    {
        public ArrivalCandidate(GroundPoint at, bool dry, bool reachable, float nearestPlayer,
            bool seen = false)
        {
            At = at;
            Dry = dry;
            Reachable = reachable;
            NearestPlayer = nearestPlayer;
            Seen = seen;
        }

        public GroundPoint At { get; }
        public bool Dry { get; }
        public bool Reachable { get; }
        public float NearestPlayer { get; }
        public bool Seen { get; }
    }

    // Where a newcomer appears: dry, reachable ground as far from the nearest
    // player as the candidates allow, an unseen spot before a seen one.
    public static class ArrivalSpot
    {
        public const float Far = 35f;
        public const float Near = 25f;

        // The index of the chosen candidate, or -1.
        public static int Choose(IReadOnlyList<ArrivalCandidate> candidates)
        {
            int unseen = Farthest(candidates, true);
            return unseen >= 0 ? unseen : Farthest(candidates, false);
        }

        static int Farthest(IReadOnlyList<ArrivalCandidate> candidates, bool unseenOnly)
        {
            int best = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                ArrivalCandidate c = candidates[i];
                // Wet or unreachable candidates are never chosen, whatever their distance.
                if (!c.Dry || !c.Reachable)
                    continue;
                if (unseenOnly && c.Seen)
                    continue;
                // Strictly greater, so on a tie the earlier candidate wins. A NaN distance never
                // replaces a chosen candidate.
                if (best >= 0 && !(c.NearestPlayer > candidates[best].NearestPlayer))
                    continue;
                best = i;
            }
            return best;
        }

        // The index into all rings laid end to end, or -1. The rings are tried in
        // order, first for an unseen spot, then for any; a founding may then take
        // dry ground that is not reachable, again unseen first.
        public static int Choose(IReadOnlyList<IReadOnlyList<ArrivalCandidate>> rings,
            bool founding)
        {
            // Passes 0 and 1 need reachable ground, unseen first and then any. Passes 2 and 3 run
            // only for a founding and treat dry ground as reachable.
            for (int pass = 0; pass < (founding ? 4 : 2); pass++)
            {
                bool anyReach = pass >= 2;
                bool unseenOnly = pass % 2 == 0;
                int offset = 0;
                foreach (IReadOnlyList<ArrivalCandidate> ring in rings)
                {
                    IReadOnlyList<ArrivalCandidate> list = anyReach
                        ? ring.Select(c => new ArrivalCandidate(c.At, c.Dry, c.Dry,
                            c.NearestPlayer, c.Seen)).ToList()
                        : ring;
                    int found = Farthest(list, unseenOnly);
                    if (found >= 0)
                        return offset + found;
                    // The offset counts every candidate in skipped rings, so the result indexes
                    // the flat list of all rings in order.
                    offset += ring.Count;
                }
            }
            return -1;
        }

        // `count` points evenly spaced on a circle of `radius` around the hall.
        public static IReadOnlyList<GroundPoint> Directions(GroundPoint hall, float radius,
            int count = 16)
        {
            var points = new List<GroundPoint>();
            for (int i = 0; i < count; i++)
            {
                // The angle runs from zero in equal steps. Count 4 gives 0°, 90°, 180° and 270° on
                // the X/Z plane. A count of zero or less gives no points.
                double angle = 2 * Math.PI * i / count;
                points.Add(new GroundPoint(hall.X + (float)(Math.Cos(angle) * radius),
                    hall.Z + (float)(Math.Sin(angle) * radius)));
            }
            return points;
        }
    }
}
