/*
 * Pure rules for mending a built hut. Missing compares the finished build order with what still
 * stands. NeedsMending, MayRebuild and the saga checks are simple thresholds. MendNext chooses
 * which worn piece a settler goes to next, sticking to one site at a time and preferring the
 * closest piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Mending a hut as it stands: what it has lost, when a piece's wear is worth mending, whether it may be rebuilt,
    /// and whether what was done counts for the saga.
    /// </summary>
    public static class RepairRules
    {
        /// <summary>
        /// The pieces the finished build order laid that no longer stand. Empty when there is no order or it is not
        /// done yet.
        /// </summary>
        public static List<int> Missing(BuildOrderRecord order, Func<int, bool> stands)
        {
            // order.Done holds the piece indexes the order laid, and stands is asked about each
            // one.
            return order == null || order.State != BuildState.Done
                ? new List<int>()
                : order.Done.Where(i => !stands(i)).ToList();
        }

        /// <summary>Below this share of its maximum health a piece counts as worn.</summary>
        public const float MendBelow = 0.75f;

        public const float LookSeconds = 10f;

        public const float CheckSeconds = 60f;

        public const float MonsterRange = 30f;

        /// <summary>How many mends it takes for the work to count for the saga.</summary>
        public const int SagaMendsAtLeast = 10;

        /// <summary>Worn, but not destroyed.</summary>
        public static bool NeedsMending(float healthShare)
        {
            // Zero health is excluded because the piece is treated as destroyed. Example: 0.5
            // needs mending, while 0.75 and above do not.
            return healthShare > 0f && healthShare < MendBelow;
        }

        public static bool MayRebuild(bool settingOn, bool raid, bool monstersNear)
        {
            return settingOn && !raid && !monstersNear;
        }

        public static bool SagaWorthy(int mended)
        {
            return mended >= SagaMendsAtLeast;
        }

        /// <summary>Whether a piece was hurt badly enough before mending for the mend to count.</summary>
        public static bool CountsForSaga(float healthBefore)
        {
            // The comparison is strict, so a piece exactly at the threshold does not count.
            return healthBefore < 0.49f;
        }

        /// <summary>
        /// The next piece to mend: on the site being worked on while it still has one, otherwise on the site of the
        /// most worn piece; within the site, the nearest. Only a strictly closer piece displaces an earlier one.
        /// </summary>
        public static int MendNext(IReadOnlyList<Vec3> pieces, IReadOnlyList<float> health, IReadOnlyList<string> sites, Vec3 from, string current)
        {
            // pieces, health and sites are parallel lists read with the same index.
            string site = null;

            // Carry on on the site being worked on while something there still needs it.
            if (!string.IsNullOrEmpty(current))
            {
                // The current site is kept only if at least one listed piece still belongs to it.
                for (var i = 0; i < pieces.Count && site == null; i++)
                {
                    if (sites[i] == current)
                    {
                        site = current;
                    }
                }
            }

            // Otherwise the site of the most worn piece.
            if (site == null)
            {
                var furthest = float.MaxValue;
                for (var i = 0; i < pieces.Count; i++)
                {
                    // Ties keep the earlier piece. If the most worn piece has a null site, site
                    // stays null and the method returns -1.
                    if (health[i] < furthest)
                    {
                        furthest = health[i];
                        site = sites[i];
                    }
                }
            }

            if (site == null)
            {
                return -1;
            }

            var next = -1;
            var nextDistance = float.MaxValue;
            for (var i = 0; i < pieces.Count; i++)
            {
                // string.Equals compares ordinally, so site names must match exactly, including
                // case.
                if (!string.Equals(sites[i], site))
                {
                    continue;
                }

                var distance = Vec3.Distance(pieces[i], from);
                if (distance < nextDistance)
                {
                    next = i;
                    nextDistance = distance;
                }
            }

            return next;
        }

        /// <summary>The nearest of a set of points, <c>-1</c> when there are none.</summary>
        public static int Nearest(IReadOnlyList<Vec3> pieces, Vec3 from)
        {
            // An empty list gives -1, and ties keep the earlier point.
            var index = -1;
            var nearest = float.MaxValue;
            for (var i = 0; i < pieces.Count; i++)
            {
                var distance = Vec3.Distance(pieces[i], from);
                if (distance < nearest)
                {
                    nearest = distance;
                    index = i;
                }
            }
            return index;
        }
    }
}
