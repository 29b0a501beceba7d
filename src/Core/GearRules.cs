/*
 * When a settler's tool is worth swapping for a better one from the hut's chest. On the way to
 * mending, only a broken piece is swapped; at work, a better one is looked for when the hut's
 * level has risen or when the work waits on a better tool. Also which tools a job uses, how a
 * settler's own tools are ordered, which candidate from the stores is taken, and which station mends.
 */
namespace VikingColonies.Core
{
    /// <summary>The rule for looking in the chest for a better tool than the one held.</summary>
    public static class GearRules
    {
        /// <summary>
        /// <paramref name="broken"/>: the held piece is broken. <paramref name="mending"/>: asked
        /// on the way to mending, where only a broken piece is swapped. <paramref name="levelled"/>:
        /// the hut's level has risen since the last look. <paramref name="workWaits"/>: the work
        /// is held up for want of a better tool.
        /// </summary>
        public static bool MayLookForBetter(bool broken, bool mending, bool levelled, bool workWaits)
            => mending ? broken : broken || levelled || workWaits;

        private static readonly GearKind[] s_none = new GearKind[0];
        private static readonly GearKind[] s_lumberjack = { GearKind.Axe };
        private static readonly GearKind[] s_farmer = { GearKind.Cultivator };
        private static readonly GearKind[] s_builder = { GearKind.Axe, GearKind.Pickaxe, GearKind.Hoe };

        /// <summary>The kinds of tool a job works with: the lumberjack's axe, the farmer's
        /// cultivator, the builder's axe, pickaxe and hoe; none for the other jobs.</summary>
        public static System.Collections.Generic.IReadOnlyList<GearKind> Needs(string job)
        {
            switch (job)
            {
                case "lumberjack": return s_lumberjack;
                case "farmer": return s_farmer;
                case "builder": return s_builder;
                default: return s_none;
            }
        }

        /// <summary>The gear kind of a builder's tool kind.</summary>
        public static GearKind KindOf(ToolKind kind)
        {
            switch (kind)
            {
                case ToolKind.Axe: return GearKind.Axe;
                case ToolKind.Pickaxe: return GearKind.Pickaxe;
                case ToolKind.Hoe: return GearKind.Hoe;
                default: return GearKind.None;
            }
        }

        /// <summary>Keeping order of one's own tools: whole before broken, the one in hand first,
        /// then the higher tier, the higher quality and the less worn.</summary>
        public static int CompareOwn(OwnTool x, OwnTool y)
        {
            if (x.Broken != y.Broken) return x.Broken ? 1 : -1;
            if (x.InHand != y.InHand) return x.InHand ? -1 : 1;
            if (x.Tier != y.Tier) return y.Tier.CompareTo(x.Tier);
            if (x.Quality != y.Quality) return y.Quality.CompareTo(x.Quality);
            return y.Durability.CompareTo(x.Durability);
        }

        /// <summary>Whether a candidate is better than a tool of this tier and quality: a higher
        /// tier, or the same tier at a higher quality.</summary>
        public static bool Better(GearCandidate candidate, int tier, int quality)
        {
            return candidate != null
                && (candidate.Tier > tier || (candidate.Tier == tier && candidate.Quality > quality));
        }

        /// <summary>The best candidate of the kind between the two tiers: the highest tier, then
        /// quality, then the least worn; null when none fits.</summary>
        public static GearCandidate Choose(System.Collections.Generic.IEnumerable<GearCandidate> candidates,
            GearKind kind, int minTier, int maxTier)
        {
            GearCandidate best = null;
            foreach (GearCandidate c in candidates)
            {
                if (c == null || c.Kind != kind || c.Tier < minTier || c.Tier > maxTier) continue;
                if (best == null || c.Tier > best.Tier
                    || (c.Tier == best.Tier && (c.Quality > best.Quality
                        || (c.Quality == best.Quality && c.DurabilityShare > best.DurabilityShare))))
                    best = c;
            }
            return best;
        }

        /// <summary>The broken candidate worth mending in place of a tool of this tier and quality:
        /// the best one better than it, within the tier cap.</summary>
        public static GearCandidate ToMend(System.Collections.Generic.IEnumerable<GearCandidate> candidates,
            GearKind kind, int maxTier, int tier, int quality)
        {
            return Choose(System.Linq.Enumerable.Where(candidates, c => Better(c, tier, quality)), kind, tier, maxTier);
        }

        /// <summary>
        /// Which of one's own tools (given in keeping order, a broken one with tier -1) go back to
        /// the camp: every kind the job doesn't use, and of a kind it uses all but the first whole
        /// one. With no whole one of the kind, the first broken one stays to be mended.
        /// </summary>
        public static System.Collections.Generic.List<int> Unneeded(string job, System.Collections.Generic.List<GearKind> kinds,
            System.Collections.Generic.List<int> tiers, System.Collections.Generic.List<int> qualities)
        {
            var needs = Needs(job);
            var back = new System.Collections.Generic.List<int>();
            var kept = new System.Collections.Generic.HashSet<GearKind>();
            for (int i = 0; i < kinds.Count; i++)
            {
                if (tiers[i] < 0) continue;
                if (System.Linq.Enumerable.Contains(needs, kinds[i]) && kept.Add(kinds[i])) continue;
                back.Add(i);
            }
            for (int i = 0; i < kinds.Count; i++)
            {
                if (tiers[i] >= 0) continue;
                if (System.Linq.Enumerable.Contains(needs, kinds[i]) && kept.Add(kinds[i])) continue;
                back.Add(i);
            }
            back.Sort();
            return back;
        }

        /// <summary>
        /// The index of the nearest station that isn't resting, or -1 when none is.
        /// <paramref name="onlyResting"/>: there were stations, but every one was resting.
        /// </summary>
        public static int PickStation(System.Collections.Generic.IList<float> distances,
            System.Collections.Generic.IList<bool> resting, out bool onlyResting)
        {
            int pick = -1;
            for (int i = 0; i < distances.Count; i++)
            {
                if (resting[i]) continue;
                if (pick < 0 || distances[i] < distances[pick]) pick = i;
            }
            onlyResting = pick < 0 && distances.Count > 0;
            return pick;
        }
    }
}
