/*
 * Picks where the first huts of a new settlement go, and decides when the quick-start offer is
 * shown or ended. Rings lays candidate spots on circles around the origin. QuickSearch orders
 * those spots and hands them out one spot and quarter-turn at a time through Next, then takes each
 * verdict back through Report and keeps the best green placement by QuickStart.Better. Each Next
 * needs one Report before the search moves on, because a repeated Next returns the same spot and
 * turn again. The search ends when the judgement budget is spent, the spots run out, or no later
 * spot can beat the best.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class QuickStart
    {
        public const float InnerRing = 8f;
        public const float RingStep = 6f;
        public const float SpotSpacing = 8f;
        public const float SameRing = 3f;
        public const float DrawWithin = 60f;

        public const int MaxJudgements = 400;

        /// <summary>
        /// The offer needs a founded, manageable settlement that isn't blocked for now. An open
        /// quick start stays visible; otherwise there must be no hut yet and the start must not be
        /// over.
        /// </summary>
        public static bool Shows(bool founded, bool mayManage,
                                 bool anyHut, bool over, bool notNow, bool open)
        {
            return founded && mayManage && !notNow
                && (open || (!anyHut && !over));
        }

        public static bool EndsNow(bool over, bool anyHut, bool open)
            => over || (anyHut && !open);

        public static readonly QuickHut[] Order = new[]
        {
            QuickHut.Builder, QuickHut.Lumberjack, QuickHut.Longhouse,
        };

        /// <summary>
        /// Radii run from InnerRing in RingStep steps up to edge, with 0.01 of slack so an edge
        /// that falls exactly on a ring still includes it. Each ring gets about one spot per
        /// SpotSpacing of circumference, never fewer than six: r 8 gives 6 spots, r 14 gives
        /// round(10.996) = 11, and r 20 gives 16. Angle zero lies on +z, since x uses sine and z
        /// uses cosine.
        /// </summary>
        public static List<QuickCandidate> Rings(float edge)
        {
            var list = new List<QuickCandidate>();
            for (float r = InnerRing; r <= edge + 0.01f; r += RingStep)
            {
                int count = Math.Max(6, (int)Math.Round(2 * Math.PI * r / SpotSpacing));
                for (int i = 0; i < count; i++)
                {
                    double angle = 2 * Math.PI * i / count;
                    list.Add(new QuickCandidate((float)(r * Math.Sin(angle)),
                                                (float)(r * Math.Cos(angle))));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the four quarter-turns to try: first the one pointing from the spot back toward
        /// the origin, then its two neighbours, then the opposite one. For dx 0 and dz 8, Atan2(0,
        /// -8) is pi, so 180 / 90 gives 2 and the order is 2, 3, 1, 0. The double modulo maps the
        /// negative quarters that Atan2 gives for positive dx into 0..3.
        /// </summary>
        public static int[] Turns(float dx, float dz)
        {
            int half = (int)Math.Round(Math.Atan2(-dx, -dz) * 180 / Math.PI / 90);
            int backwards = ((half % 4) + 4) % 4;
            return new[] { backwards, (backwards + 1) % 4, (backwards + 3) % 4, (backwards + 2) % 4 };
        }

        /// <summary>
        /// Ranks a against b in this order: any placement beats none, then less earthwork wins (Dig
        /// plus Raise, with ties within 0.01), then facing the camp wins, then being nearer by more
        /// than 0.01 wins. Equal placements return false, so the earlier find is kept.
        /// </summary>
        public static bool Better(QuickJudged a, QuickJudged b)
        {
            if (b == null) return a != null;
            if (a == null) return false;
            float wa = a.Dig + a.Raise, wb = b.Dig + b.Raise;
            if (Math.Abs(wa - wb) > 0.01f) return wa < wb;
            if (a.FacesCamp != b.FacesCamp) return a.FacesCamp;
            return a.Spot.Distance < b.Spot.Distance - 0.01f;
        }

        /// <summary>
        /// Both lines are a text token followed by its arguments. Null names are sent as empty
        /// strings, and the count uses invariant digits.
        /// </summary>
        public static string[] NoSpotLine(string hutName)
            => new[] { "$vc_quick_nospot", hutName ?? "" };

        public static string[] MissingLine(int need, string item, string hutName)
            => new[] { "$vc_quick_need",
                       need.ToString(System.Globalization.CultureInfo.InvariantCulture),
                       item ?? "", hutName ?? "" };
    }

    public sealed class QuickSearch
    {
        private readonly QuickHut _hut;
        /// <summary>
        /// Tree count per spot; a missing counter counts zero everywhere.
        /// </summary>
        private readonly Func<QuickCandidate, int> _trees;
        private readonly List<QuickCandidate> _order;
        private readonly int _budget;
        private int _at;
        private int _turnAt;
        private int[] _turns;
        private QuickCandidate _asked;
        private int _askedTurn;
        /// <summary>
        /// Starts at -1, so the first green Lumberjack spot wins with any tree count of zero or
        /// more.
        /// </summary>
        private int _bestTrees = -1;

        public QuickSearch(QuickHut hut, IEnumerable<QuickCandidate> spots, int budget,
                           Func<QuickCandidate, bool> free, Func<QuickCandidate, int> trees,
                           Func<QuickCandidate, bool> blackForest)
        {
            _hut = hut;
            _budget = budget;
            _trees = trees ?? (c => 0);

            IEnumerable<QuickCandidate> sites =
                (spots ?? System.Linq.Enumerable.Empty<QuickCandidate>())
                .Where(c => c != null && (free == null || free(c)));

            // Lumberjack spots in black forest are left out, and the rest are ordered by most
            // trees, then nearest. Other huts go nearest first. Stops relies on this order.
            if (hut == QuickHut.Lumberjack)
                sites = sites
                    .Where(c => blackForest == null || !blackForest(c))
                    .OrderByDescending(_trees).ThenBy(c => c.Distance);
            else
                sites = sites.OrderBy(c => c.Distance);

            _order = sites.ToList();
        }

        public int Judged { get; private set; }
        public QuickJudged Best { get; private set; }
        public bool Done { get; private set; }

        /// <summary>
        /// Returns null and sets Done once the budget is spent, the list is exhausted, or Stops
        /// says no later spot can win. A spot's turns are worked out once, when the search first
        /// reaches it.
        /// </summary>
        public QuickCandidate Next(out int turn)
        {
            turn = 0;
            if (Done || Judged >= _budget) return Finish();
            if (_turns == null)
            {
                if (_at >= _order.Count || Stops(_order[_at])) return Finish();
                _turns = QuickStart.Turns(_order[_at].Dx, _order[_at].Dz);
                _turnAt = 0;
            }
            _asked = _order[_at];
            _askedTurn = turn = _turns[_turnAt];
            return _asked;
        }

        /// <summary>
        /// Ignored unless a Next is outstanding. A green result records the spot with its turn and
        /// moves to the next spot, so later turns of a green spot are never tried. A red result
        /// tries the next turn, and after all four the spot is left. doorFirst marks whether the
        /// green turn was the first, camp-facing one.
        /// </summary>
        public void Report(bool green, float dig, float raise)
        {
            if (_asked == null) return;
            Judged++;
            var asked = _asked;
            _asked = null;
            bool doorFirst = _askedTurn == QuickStart.Turns(asked.Dx, asked.Dz)[0];
            if (green)
            {
                var judged = new QuickJudged(asked, _askedTurn, dig, raise, doorFirst);
                int trees = _trees(asked);
                // Lumberjack compares tree count first and uses Better only to break a tie; other
                // huts use Better alone.
                bool better = _hut == QuickHut.Lumberjack
                    ? trees > _bestTrees || (trees == _bestTrees && QuickStart.Better(judged, Best))
                    : QuickStart.Better(judged, Best);
                if (better) { Best = judged; _bestTrees = trees; }
                NextSpot();
            }
            else if (++_turnAt >= _turns.Length) NextSpot();
        }

        private void NextSpot()
        {
            _turns = null;
            _at++;
        }

        /// <summary>
        /// Non-Lumberjack spots come nearest first, so once the next spot is more than SameRing
        /// beyond the best, no later spot can be as close; a best at 8 stops at any spot past 11.
        /// Lumberjack spots come by falling tree count, so the first spot with fewer trees than the
        /// best ends the search.
        /// </summary>
        private bool Stops(QuickCandidate next)
        {
            if (Best == null) return false;
            if (_hut != QuickHut.Lumberjack)
                return next.Distance > Best.Spot.Distance + QuickStart.SameRing;
            return _trees(next) < _bestTrees;
        }

        private QuickCandidate Finish()
        {
            Done = true;
            return null;
        }
    }
}
