using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>The order board's Needs line: each order's bill summed, and what the stock falls short of.</summary>
    public static class NeedsTally
    {
        public static void Add(Dictionary<string, int> total, IReadOnlyDictionary<string, int> needs)
        {
            // Counts of zero or less are skipped, so they never add a key to the total.
            foreach (var n in needs)
                if (n.Value > 0) total[n.Key] = (total.TryGetValue(n.Key, out int t) ? t : 0) + n.Value;
        }

        /// <summary>What the stock holds less of than <paramref name="total"/> asks, and by how much.</summary>
        public static Dictionary<string, int> Shortfall(IReadOnlyDictionary<string, int> total, IReadOnlyDictionary<string, int> stock)
        {
            var gap = new Dictionary<string, int>();
            foreach (var n in total)
            {
                // An item missing from the stock counts as zero held, so it is short by the full
                // amount.
                int held = stock.TryGetValue(n.Key, out int h) ? h : 0;
                // Only items actually short appear in the result; an item exactly met is left out.
                if (n.Value > held) gap[n.Key] = n.Value - held;
            }
            return gap;
        }
    }
}
