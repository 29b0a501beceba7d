/*
 * Adds each worker's needs into a shared total, then sets that total against stock to find what is
 * short.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Tomorrow's needs, added up across workers, and what is still short once the
    // settlement's stock is taken off.
    public static class NeedsTally
    {
        public static void Add(Dictionary<string, int> total, IReadOnlyDictionary<string, int> needs)
        {
            // The total is changed in place, and zero or negative needs add nothing.
            foreach (var kv in needs)
                if (kv.Value > 0)
                    total[kv.Key] = (total.TryGetValue(kv.Key, out int v) ? v : 0) + kv.Value;
        }

        public static Dictionary<string, int> Shortfall(
            IReadOnlyDictionary<string, int> total,
            IReadOnlyDictionary<string, int> stock)
        {
            Dictionary<string, int> left = new Dictionary<string, int>();
            foreach (var kv in total)
            {
                int have = stock.TryGetValue(kv.Key, out int v) ? v : 0;
                // Five needed with three in stock leaves two; covered items, and stock that nobody
                // needs, are left out.
                if (kv.Value > have) left[kv.Key] = kv.Value - have;
            }
            return left;
        }
    }
}
