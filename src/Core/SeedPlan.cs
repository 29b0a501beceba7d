/*
 * Splits the seeds a crop spot asks for into those already carried and those still lacking. Both
 * halves start from Needed, which counts repeated names, and compare each count with what the
 * carry holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    public static class SeedPlan
    {
        // Seeds one crop needs, by name. A name repeated means more than once.
        static Dictionary<string, int> Needed(IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // A name not yet seen starts at 0, so the list a, a, b counts a twice and b once.
            foreach (string name in spotSeeds) { counts[name] = (counts.TryGetValue(name, out int held) ? held : 0) + 1; }
            return counts;
        }
        // What a crop asks for that is in the carry now, no more of each than
        // the carry holds.
        public static Dictionary<string, int> Reserved(CarryLoad carry, IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> held = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in Needed(spotSeeds))
            {
                // With a needed twice and carried once, Reserved keeps a: 1 and Missing reports a:
                // 1; names with nothing carried are left out here rather than stored as 0.
                int count = Math.Min(carry.Count(pair.Key), pair.Value);
                if (count > 0) { held[pair.Key] = count; }
            }
            return held;
        }
        // What a crop asks for that is not in the carry, seeds they do not hold
        // to be found on the way.
        public static Dictionary<string, int> Missing(CarryLoad carry, IEnumerable<string> spotSeeds)
        {
            Dictionary<string, int> missing = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in Needed(spotSeeds))
            {
                int lacking = pair.Value - carry.Count(pair.Key);
                if (lacking > 0) { missing[pair.Key] = lacking; }
            }
            return missing;
        }
        /// <summary>
        /// Sums the counts, so Total of Missing is how many seeds still have to be found.
        /// </summary>
        public static int Total(IReadOnlyDictionary<string, int> counts) { return counts.Values.Sum(); }
    }
}
