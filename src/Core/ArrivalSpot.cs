/*
 * Chooses where arrivals are placed. Callers build rings of candidate points, such as Directions
 * round the hall; Choose picks one flat index across the rings, preferring reachable over merely
 * dry and unseen over seen, and Spread adds further picks fanned out by bearing from the camp.
 * StandAt then settles each one on the exact ground, nudging sideways when the point itself has no
 * room. None of it draws random numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    // One spot an arrival may stand on.
    public struct ArrivalCandidate
    {
        public ArrivalCandidate(GroundPoint at, bool dry, bool reachable, float nearestPlayer, bool seen = false)
        {
            At = at;
            Dry = dry;
            Reachable = reachable;
            NearestPlayer = nearestPlayer;
            Seen = seen;
        }
        // The spot, in the horizontal, where the colony puts them down.
        public GroundPoint At { get; }
        // Dry walkable ground; water is not where one of them is put down.
        public bool Dry { get; }
        // Reachable on foot from the colony's own ground.
        public bool Reachable { get; }
        // How far the nearest player is; the farther, the better the spot.
        public float NearestPlayer { get; }
        // Whether someone has already been where this is. Unseen spots are
        // preferred over seen ones.
        public bool Seen { get; }
    }

    // Where a newcomer is put down round the hall.
    public static class ArrivalSpot
    {
        // Far from the hall.
        public const float Far = 35f;
        // Near the hall: on the point, but not inside the hall's walls.
        public const float Near = 25f;
        // How far above or below the walkable level a nudged spot may stand and
        // still count as the same ground; in metres.
        public const float NudgeRise = 1f;

        // The least bearing, in degrees seen from the camp, between spots given
        // out by Spread.
        public const float SpreadDegrees = 45f;

        // The spot one of them stands on: the given point when there is room
        // there, else the first nudge round it on about the same level that has room.
        public static bool StandAt(
            GroundPoint walkable, float walkableY,
            Func<GroundPoint, float, bool> hasRoom,
            Func<GroundPoint, float?> standHeight,
            out GroundPoint at, out float y)
        {
            // On failure the outputs keep the given point and height, so callers must check the
            // result.
            at = walkable;
            y = walkableY;
            if (hasRoom(walkable, walkableY)) { return true; }
            // Nudges are tried in list order, nearest ring first, so the closest nudge with room
            // wins.
            foreach (GroundPoint nudge in Nudges)
            {
                GroundPoint candidate = new GroundPoint(walkable.X + nudge.X, walkable.Z + nudge.Z);
                float? height = standHeight(candidate);
                // Nudges whose ground height is unknown or more than a metre off the starting
                // level are skipped, so a nudge never lands on a ledge above or below.
                if (height == null || Math.Abs(height.Value - walkableY) > NudgeRise) { continue; }
                if (hasRoom(candidate, height.Value))
                {
                    at = candidate;
                    y = height.Value;
                    return true;
                }
            }
            return false;
        }

        // Eight points round a spot at 0.75, 1.5 and 2.25 metres out. No
        // randomness, so the same ground gives the same answer twice.
        public static readonly IReadOnlyList<GroundPoint> Nudges = MakeNudges();
        static IReadOnlyList<GroundPoint> MakeNudges()
        {
            List<GroundPoint> nudges = new List<GroundPoint>();
            foreach (float distance in new float[] { 0.75f, 1.5f, 2.25f })
            {
                for (int step = 0; step < 8; step++)
                {
                    // Steps of 45 degrees starting along +X, cosine on X and sine on Z: the first
                    // nudge at 0.75 is (0.75, 0) and the third (0, 0.75).
                    double angle = step * Math.PI / 4.0;
                    nudges.Add(new GroundPoint((float)(Math.Cos(angle) * distance), (float)(Math.Sin(angle) * distance)));
                }
            }
            return nudges;
        }

        // The candidate a person is put down at: dry ground that can be walked to,
        // for choice the one nobody has stood at and otherwise any, the one farthest
        // from the nearest player. First maximum wins on a tie, so the ring is met in
        // the same order next time. -1 when there is no spot at all.
        public static int Choose(IReadOnlyList<ArrivalCandidate> candidates)
        {
            int best = Farthest(candidates, true);
            // Unseen spots are tried first; seen ones are considered only when no unseen one is
            // dry and reachable.
            return best >= 0 ? best : Farthest(candidates, false);
        }
        static int Farthest(IReadOnlyList<ArrivalCandidate> candidates, bool unseenOnly)
        {
            int best = -1;
            for (int index = 0; index < candidates.Count; index++)
            {
                ArrivalCandidate candidate = candidates[index];
                if (!candidate.Dry || !candidate.Reachable || (unseenOnly && candidate.Seen)) { continue; }
                // Ties keep the earlier index because only a strictly larger distance replaces; a
                // NaN distance never replaces either.
                if (best >= 0 && !(candidate.NearestPlayer > candidates[best].NearestPlayer)) { continue; }
                best = index;
            }
            return best;
        }
        public static int Choose(IReadOnlyList<IReadOnlyList<ArrivalCandidate>> rings, bool founding)
        {
            // Passes run reachable-unseen, reachable-any, then, only when founding, dry-unseen and
            // dry-any. Within a pass rings are tried in order, so an earlier ring's weaker spot
            // beats a better one in a later ring.
            for (int pass = 0; pass < (founding ? 4 : 2); pass++)
            {
                bool dryWillDo = pass >= 2;
                bool unseenOnly = pass % 2 == 0;
                int offset = 0;
                foreach (IReadOnlyList<ArrivalCandidate> ring in rings)
                {
                    IReadOnlyList<ArrivalCandidate> judged = ring;
                    if (dryWillDo)
                    {
                        // Copies the candidates with Reachable set to Dry, so Farthest accepts dry
                        // ground that cannot be walked to.
                        List<ArrivalCandidate> reachableHere = ring.Select(c => new ArrivalCandidate(c.At, c.Dry, c.Dry, c.NearestPlayer, c.Seen)).ToList();
                        judged = reachableHere;
                    }
                    int pick = Farthest(judged, unseenOnly);
                    // The index is flat across all rings, adding earlier rings' lengths, matching
                    // the SelectMany list in Spread: with two rings of 16, pick 3 in the second
                    // gives 19.
                    if (pick >= 0) { return offset + pick; }
                    offset += ring.Count;
                }
            }
            return -1;
        }

        // A spot for each of count arrivals: the best spot first, then each time
        // the spot whose bearing from the camp is farthest from those already
        // taken, at least SpreadDegrees apart. When founding, dry ground that
        // cannot be reached will do as a last resort. When no more spots are
        // found, the ones found are given out again in turn.
        public static IReadOnlyList<int> Spread(IReadOnlyList<IReadOnlyList<ArrivalCandidate>> rings, bool founding, int count, GroundPoint camp)
        {
            List<int> chosen = new List<int>();
            int best = Choose(rings, founding);
            if (best < 0 || count <= 0) { return chosen; }
            List<ArrivalCandidate> all = rings.SelectMany(r => r).ToList();
            ArrivalCandidate chosenBest = all[best];
            List<int> used = new List<int> { best };
            while (used.Count < count)
            {
                // Each further pick must be dry, and reachable and unseen whenever the best was;
                // reachability is dropped only when founding.
                int pick = Farthest(all, used, camp, chosenBest, dryWillDo: false);
                if (pick < 0 && founding) { pick = Farthest(all, used, camp, chosenBest, dryWillDo: true); }
                if (pick < 0) { break; }
                used.Add(pick);
            }
            // Found spots are repeated in turn when fewer than count were found: b and p for count
            // 3 give b, p, b.
            for (int index = 0; index < count; index++) { chosen.Add(used[index % used.Count]); }
            return chosen;
        }
        static int Farthest(List<ArrivalCandidate> all, List<int> taken, GroundPoint camp, ArrivalCandidate best, bool dryWillDo)
        {
            int pick = -1;
            double apart = 0;
            for (int index = 0; index < all.Count; index++)
            {
                ArrivalCandidate candidate = all[index];
                // Taken spots are skipped, so no index appears twice among the found ones.
                if (taken.Contains(index) || !candidate.Dry) { continue; }
                if (best.Reachable && !candidate.Reachable && !dryWillDo) { continue; }
                if (!best.Seen && candidate.Seen) { continue; }
                // A candidate's spread is its smallest bearing gap to any taken spot; the widest
                // wins, and a gap within 0.01 degree of the best so far goes to the one farther
                // from players.
                double angular = taken.Min(t => Apart(Bearing(camp, all[t].At), Bearing(camp, candidate.At)));
                bool wider = angular > apart + 0.01;
                bool tieButFarther = Math.Abs(angular - apart) <= 0.01 && pick >= 0 && candidate.NearestPlayer > all[pick].NearestPlayer;
                if (!wider && !tieButFarther) { continue; }
                pick = index;
                apart = angular;
            }
            // Nothing at least 45 degrees from every taken spot means no pick.
            if (pick < 0 || apart < SpreadDegrees - 0.01) { return -1; }
            return pick;
        }
        static double Bearing(GroundPoint from, GroundPoint to)
        {
            // Degrees from -180 to 180, 0 along +X and 90 along +Z.
            return Math.Atan2(to.Z - from.Z, to.X - from.X) * 180.0 / Math.PI;
        }
        static double Apart(double a, double b)
        {
            double difference = Math.Abs(a - b) % 360.0;
            // Folds the gap into 0 to 180: bearings 170 and -170 differ by 340, which becomes 20.
            return difference > 180.0 ? 360.0 - difference : difference;
        }

        // Points evenly round the hall at the given radius; the caller filters out
        // water and anything else not to be walked.
        public static IReadOnlyList<GroundPoint> Directions(GroundPoint hall, float radius, int count = 16)
        {
            List<GroundPoint> points = new List<GroundPoint>();
            for (int index = 0; index < count; index++)
            {
                // With the default 16 points they fall every 22.5 degrees, the first along +X from
                // the hall.
                double angle = 2.0 * Math.PI * index / count;
                points.Add(new GroundPoint(hall.X + (float)(Math.Cos(angle) * radius), hall.Z + (float)(Math.Sin(angle) * radius)));
            }
            return points;
        }
    }
}
