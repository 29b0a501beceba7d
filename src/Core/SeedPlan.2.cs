using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Counting the seeds a replanting run needs, what is kept back for it, and what is
    /// still missing.
    /// </summary>
    public static class SeedPlan
    {
        /// <summary>
        /// The seeds to keep back for one run: of each kind, what the plots need, but never
        /// more than is carried.
        /// </summary>
        public static Dictionary<string, int> Reserved(CarryLoad carry, IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> reserved = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> want in Needed(spotSeeds))
            {
                // Keeps back only what is carried: 5 needed and 3 carried reserve 3.
                int take = System.Math.Min(carry.Count(want.Key), want.Value);
                if (take > 0)
                {
                    reserved[want.Key] = take;
                }
            }
            return reserved;
        }

        /// <summary>
        /// Of each kind, how many more seeds the plots need than are carried.
        /// </summary>
        public static Dictionary<string, int> Missing(CarryLoad carry, IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> missing = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> want in Needed(spotSeeds))
            {
                // The same 5 needed with 3 carried leave 2 missing; kinds with enough are left
                // out.
                int shortfall = want.Value - carry.Count(want.Key);
                if (shortfall > 0)
                {
                    missing[want.Key] = shortfall;
                }
            }
            return missing;
        }

        public static int Total(IReadOnlyDictionary<string, int> counts)
        {
            return counts.Values.Sum();
        }

        private static Dictionary<string, int> Needed(IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (string seed in spotSeeds)
            {
                int current;
                // One plot per seed name: three plots of the same seed need 3.
                counts[seed] = (counts.TryGetValue(seed, out current) ? current : 0) + 1;
            }
            return counts;
        }
    }
}
