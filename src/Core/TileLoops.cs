/*
 * Judges walked routes by the square ground tiles their points fall on. It finds where a route
 * comes back onto its end tile, or wanders far longer than a straight line, and where to cut it
 * into two legs. Entered, ReEntered and Long find the cut index, and Split and SplitLeaving turn
 * that index into a point a little way along the next step. Pick, LegsJoin and TakeLegs judge
 * whether the two legs are worth walking, while Ask, AskAgain, AskLeaving and LeaveAlone decide
 * when to request a route.
 */
using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    ///     Where a walked plan loops over the ground tiles it crosses, where to cut it, and when to ask for a plan again.
    /// </summary>
    public static class TileLoops
    {
        public const float SplitInto = 0.5f;
        public const float Gain = 0.8f;
        public const float LongBy = 1.5f;
        public const float LongPlus = 3f;
        public const float LegReach = 0.5f;
        public const float LegRise = 1.5f;
        public const float RetryAfter = 10f;
        public const float TryGap = 2f;

        /// <summary>
        ///     A point's own tile, the same for every two points onto the same one.
        /// </summary>
        public static int Tile(float v, float size)
        {
            // Tiles are centred on multiples of size: with size 64, v from -32 up to just under 32
            // is tile 0, and 32 is tile 1.
            return (int)Math.Floor((v + size / 2) / size);
        }

        static bool SameTile(Vec3 a, Vec3 b, float size)
        {
            return Tile(a.X, size) == Tile(b.X, size) && Tile(a.Z, size) == Tile(b.Z, size);
        }

        /// <summary>
        ///     The index where a plan first comes onto its end tile, when it comes onto it more than once, or -1.
        /// </summary>
        public static int ReEntered(IList<Vec3> points, float size)
        {
            return Entered(points, size, 2);
        }

        /// <summary>
        ///     The index where a plan first comes onto its end tile from another one, or -1 when it never does.
        /// </summary>
        public static int Entered(IList<Vec3> points, float size)
        {
            return Entered(points, size, 1);
        }

        static int Entered(IList<Vec3> points, float size, int atLeast)
        {
            if (points == null || points.Count < 2 || size <= 0f) return -1;

            // The last point fixes the tile that every step is checked against.
            var firstTile = points[points.Count - 1];
            int at = -1, seen = 0;
            for (var i = 1; i < points.Count; i++)
            {
                // Counts only steps that cross onto the end tile from off it; moving along it or
                // starting on it counts nothing. For tiles A, E, B, E both calls give 1, with
                // crossings at 1 and 3; for A, B, E, Entered gives 2 and ReEntered gives -1.
                if (!SameTile(points[i], firstTile, size) || SameTile(points[i - 1], firstTile, size)) continue;
                if (at < 0) at = i;
                seen++;
            }

            return seen < atLeast ? -1 : at;
        }

        /// <summary>
        ///     Whether the steps from an index to the end measure well more than the ground crossed straight.
        /// </summary>
        public static bool Long(IList<Vec3> points, int from = 0)
        {
            if (points == null || from < 0 || points.Count - from < 2) return false;
            float walked = 0;
            for (var i = from + 1; i < points.Count; i++) walked += Flat(points[i - 1], points[i]);
            // Example: a straight distance of 10 needs more than 10 * 1.5 + 3 = 18 walked.
            return walked > Flat(points[from], points[points.Count - 1]) * LongBy + LongPlus;
        }

        static float Flat(Vec3 a, Vec3 b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        ///     A point a short way into the step out of an existing point, or the point itself when no step follows it.
        /// </summary>
        public static Vec3 SplitPoint(IList<Vec3> points, int at, float into)
        {
            var a = points[at];
            if (at + 1 >= points.Count) return a;
            var b = points[at + 1];
            float dx = b.X - a.X, dz = b.Z - a.Z;
            var len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.0001f) return a;
            // Moves min(into, len) along the step and blends Y by the same fraction; a step
            // shorter than 0.0001 returns the point itself.
            var f = Math.Min(into, len) / len;
            return new Vec3(a.X + dx * f, a.Y + (b.Y - a.Y) * f, a.Z + dz * f);
        }

        /// <summary>
        ///     Where the plan is cut for its loop onto the end tile, and whether that spot lies on the end tile.
        /// </summary>
        public static bool Split(IList<Vec3> points, float size, out Vec3 at)
        {
            at = default(Vec3);
            var turn = SplitIndex(points, size);
            // The cut needs a following step to move into.
            if (turn < 0 || turn >= points.Count - 1) return false;

            at = SplitPoint(points, turn, SplitInto);
            return SameTile(at, points[points.Count - 1], size);
        }

        static int SplitIndex(IList<Vec3> points, float size)
        {
            var back = ReEntered(points, size);
            // A return onto the end tile takes priority; a single entry counts only when the whole
            // plan is long.
            if (back >= 0) return back;

            var onward = Entered(points, size);
            return onward >= 0 && Long(points) ? onward : -1;
        }

        /// <summary>
        ///     The first index on a tile other than the one the plan starts from, or -1 when it never leaves its start.
        /// </summary>
        public static int Left(IList<Vec3> points, float size)
        {
            if (points == null || points.Count < 2 || size <= 0f) return -1;
            for (var i = 1; i < points.Count; i++)
                if (!SameTile(points[i], points[0], size)) return i;
            return -1;
        }

        /// <summary>
        ///     Where a long plan is cut as it leaves its start tile, when that is not where the loop cut falls already,
        ///     and whether that spot lies off the start tile.
        /// </summary>
        public static bool SplitLeaving(IList<Vec3> points, float size, out Vec3 at)
        {
            at = default(Vec3);
            var after = Left(points, size);
            // Needs a step after the leaving index and a plan that is long overall.
            if (after < 0 || after >= points.Count - 1 || !Long(points) || after == SplitIndex(points, size))
                return false;

            at = SplitPoint(points, after, SplitInto);
            return !SameTile(at, points[0], size);
        }

        /// <summary>
        ///     Which legs to take instead of the whole way: 1 for the first, 2 for the second, 0 for neither; the first
        ///     wins a tie.
        /// </summary>
        public static int Pick(float way, float first, float second)
        {
            var before = TakeLegs(way, first);
            var after = TakeLegs(way, second);
            // With way 20, legs count only under 16: first 10 and second 12 gives 1, first 17 and
            // second 12 gives 2, and both 17 gives 0.
            return before && (!after || first <= second) ? 1 : !after ? 0 : 2;
        }

        static bool Reaches(Vec3 legEnd, Vec3 target)
        {
            float dx = legEnd.X - target.X, dz = legEnd.Z - target.Z;
            // Within 0.5 across and 1.5 up or down.
            return dx * dx + dz * dz <= LegReach * LegReach && Math.Abs(legEnd.Y - target.Y) <= LegRise;
        }

        /// <summary>
        ///     Whether the first leg ends at the split, the second starts there, and the second ends at the end.
        /// </summary>
        public static bool LegsJoin(Vec3 firstEnd, Vec3 split, Vec3 secondStart, Vec3 secondEnd, Vec3 end)
        {
            return Reaches(firstEnd, split) && Reaches(secondStart, split) && Reaches(secondEnd, end);
        }

        /// <summary>
        ///     Whether to ask for a plan: always when it loops, never shortly after the last try, otherwise when
        ///     asking again is worth it.
        /// </summary>
        public static bool Ask(bool loops, float triedAt, Vec3 lastGoal, float lastAt, Vec3 goal, float now)
        {
            if (loops) return true;
            // A negative triedAt means there is no try to wait on; otherwise an ask within TryGap
            // of the try is refused.
            if (triedAt >= 0f && now - triedAt < TryGap) return false;
            return AskAgain(lastGoal, lastAt, goal, now);
        }

        /// <summary>
        ///     Whether a plan to a goal deserves another ask: when the last one was long ago, or the goal moved.
        /// </summary>
        public static bool AskAgain(Vec3 lastGoal, float lastAt, Vec3 goal, float now)
        {
            // A negative lastAt always asks again, as does a goal that moved more than 1 across.
            if (lastAt < 0f || now - lastAt >= RetryAfter) return true;
            return Flat(lastGoal, goal) > 1f;
        }

        /// <summary>
        ///     Whether the plan out of a tile is to be asked: when leaving and the legs back are not worth taking.
        /// </summary>
        public static bool AskLeaving(bool leaving, float way, float backLegs)
        {
            return leaving && !TakeLegs(way, backLegs);
        }

        /// <summary>
        ///     Whether at least one plan round a tile was asked and every one asked came back with legs to walk.
        /// </summary>
        public static bool LeaveAlone(bool backAsked, float backLegs, bool leftAsked, float leftLegs)
        {
            return (backAsked || leftAsked) && (!backAsked || backLegs > 0) && (!leftAsked || leftLegs > 0);
        }

        public static bool TakeLegs(float way, float legs)
        {
            // Legs count only when there are some and they measure under 80 percent of the way:
            // for way 10, legs of 7.9 count but legs of 8 do not.
            return legs > 0 && legs < way * Gain;
        }
    }
}
