/*
 * Works out how many of each item to hand over, from the open needs, the stores, the builder's
 * load, the keep deficits and the bag; Available merges the stores and the builder's load into one
 * count. Items are keyed by name with integer counts, and a missing key or a null map counts as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>What to carry over when a settlement is claimed: the materials its
    /// build orders are still short of.</summary>
    /// <remarks>For each needed item the shortfall is the need less what the stores and
    /// the builder already hold; what is taken from the bag is that shortfall plus the
    /// item's keep deficit, capped at what the bag holds. Nothing over.</remarks>
    public static class HandOver
    {
        /// <summary>Without builder's materials or keep deficits in the count.</summary>
        public static Dictionary<string, int> Amounts(IReadOnlyDictionary<string, int> needs,
                                                       IReadOnlyDictionary<string, int> inStores,
                                                       IReadOnlyDictionary<string, int> inBag)
        {
            return Amounts(needs, inStores, inBag, null, null);
        }

        /// <summary>'builderCarries' is what the builder holds, counted like the stores;
        /// 'keepDeficit' adds each item's deficit on top of its shortfall.</summary>
        public static Dictionary<string, int> Amounts(IReadOnlyDictionary<string, int> needs,
                                                       IReadOnlyDictionary<string, int> inStores,
                                                       IReadOnlyDictionary<string, int> inBag,
                                                       IReadOnlyDictionary<string, int> builderCarries,
                                                       IReadOnlyDictionary<string, int> keepDeficit)
        {
            var amounts = new Dictionary<string, int>();
            // Without needs or a bag nothing can be handed over, so an empty map comes back; the
            // other maps may be null.
            if (needs == null || inBag == null) { return amounts; }
            foreach (KeyValuePair<string, int> kv in needs)
            {
                int have = Of(inStores, kv.Key) + Of(builderCarries, kv.Key);
                int need = kv.Value - have;
                // An item whose need is already covered takes nothing, even when it has a keep
                // deficit.
                if (need > 0)
                {
                    // Example: a need of 50 wood with 20 in stores and 10 with the builder leaves
                    // 20 short; a deficit of 5 asks for 25, and a bag of 15 gives 15. Negative
                    // deficits count as 0, and items missing from the bag are left out.
                    int take = Math.Min(Of(inBag, kv.Key), need + Math.Max(0, Of(keepDeficit, kv.Key)));
                    if (take > 0) { amounts[kv.Key] = take; }
                }
            }
            return amounts;
        }

        /// <summary>The stores and what the builder carries, summed.</summary>
        public static Dictionary<string, int> Available(IReadOnlyDictionary<string, int> inStores,
                                                        IReadOnlyDictionary<string, int> builderCarries)
        {
            var available = new Dictionary<string, int>();
            foreach (IReadOnlyDictionary<string, int> side in new[] { inStores, builderCarries })
            {
                if (side == null) { continue; }
                foreach (KeyValuePair<string, int> kv in side)
                {
                    // Items held on both sides are added together, and a null side is skipped.
                    available[kv.Key] = (available.TryGetValue(kv.Key, out int a) ? a : 0) + kv.Value;
                }
            }
            return available;
        }

        static int Of(IReadOnlyDictionary<string, int> amounts, string item)
        {
            return amounts != null && amounts.TryGetValue(item, out int a) ? a : 0;
        }
    }
}
