using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Thresholds and choices for mending and putting pieces back.
    /// </summary>
    public static class RepairRules
    {
        // Pieces are kept in repair while nothing is attacking and no monsters are near.
        public const float MendBelow = 0.75f;     // fix anything worn past this share of its health
        public const float LookSeconds = 10f;
        public const float CheckSeconds = 60f;
        public const float MonsterRange = 30f;
        public const int SagaMendsAtLeast = 10;   // mend this many or more and it makes the saga

        public static bool NeedsMending(float healthShare)
        {
            // A share of zero is excluded, so a destroyed piece is not counted as worn.
            return healthShare > 0f && healthShare < RepairRules.MendBelow;
        }

        /// <summary>
        /// What a finished building misses: every piece it was built from that is not
        /// standing any more, in the order they were laid.  A building that was never
        /// finished has nothing to be put back.
        /// </summary>
        public static List<int> Missing(BuildOrderRecord order, Func<int, bool> stands)
        {
            if (order == null || order.State != BuildState.Done)
            {
                return new List<int>();
            }
            // Keeps the order of order.Done.
            return order.Done.Where(i => !stands(i)).ToList();
        }

        /// <summary>
        /// Whether a settler is allowed to put a piece back: the setting is on, nothing is
        /// attacking, and no monsters are near.
        /// </summary>
        public static bool MayRebuild(bool settingOn, bool raid, bool monstersNear)
        {
            return settingOn && !raid && !monstersNear;
        }

        /// <summary>
        /// Whether a run of mending is worth a line in the saga.
        /// </summary>
        public static bool SagaWorthy(int mended)
        {
            return mended >= SagaMendsAtLeast;
        }

        // Only a piece that had been badly worn is counted, so a piece topped up
        // from a little wear is not.
        public static bool CountsForSaga(float healthBefore)
        {
            // Fixed below half, not MendBelow, so a piece mended from 0.6 is not counted.
            return healthBefore < 0.49f;
        }

        // The settler keeps mending the site it is already at, and only moves on to
        // the most worn site when nothing worn is left at the current one.
        /// <summary>
        /// The nearest worn piece of the chosen site, or -1 when no worn piece is listed.
        /// </summary>
        public static int MendNext(IReadOnlyList<Vec3> pieces, IReadOnlyList<float> health,
            IReadOnlyList<string> sites, Vec3 from, string current)
        {
            string chosen = null;
            if (!string.IsNullOrEmpty(current))
            {
                // The current site is kept only while one of its pieces is still listed.
                for (int i = 0; i < pieces.Count && chosen == null; i++)
                {
                    if (sites[i] == current)
                    {
                        chosen = current;
                    }
                }
            }
            if (chosen == null)
            {
                float worst = float.MaxValue;
                for (int i = 0; i < pieces.Count; i++)
                {
                    // Strict less-than keeps the first site on a tie.
                    if (health[i] < worst)
                    {
                        worst = health[i];
                        chosen = sites[i];
                    }
                }
            }
            if (chosen == null)
            {
                return -1;
            }
            int at = -1;
            float near = float.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                if (sites[i] != chosen)
                {
                    continue;
                }
                float dist = Vec3.Distance(pieces[i], from);
                if (dist < near)
                {
                    at = i;
                    near = dist;
                }
            }
            return at;
        }

        /// <summary>
        /// The nearest of a list of pieces, or -1 when there is none.
        /// </summary>
        public static int Nearest(IReadOnlyList<Vec3> pieces, Vec3 from)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                float dist = Vec3.Distance(pieces[i], from);
                if (dist < bestDist)
                {
                    best = i;
                    bestDist = dist;
                }
            }
            return best;
        }
    }
}
