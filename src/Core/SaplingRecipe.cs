/*
 * Reads a sapling's placement cost: its first resource is the seed it is grown from, and the
 * sapling is seed-only when nothing else is asked for it.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>The seed of a sapling's recipe, from the recipe's parallel lists of items and amounts.</summary>
    public static class SaplingRecipe
    {
        /// <summary>
        /// <paramref name="seedOf"/> is the first resource's item, or null when it is missing (no
        /// seed). True when every other resource is missing or asks for none.
        /// </summary>
        public static bool SeedOnly(IList<string> items, IList<int> amounts, out string seedOf)
        {
            seedOf = items.Count > 0 ? items[0] : null;
            if (seedOf == null) return false;
            for (int i = 1; i < items.Count; i++)
            {
                if (items[i] != null && i < amounts.Count && amounts[i] > 0) return false;
            }
            return true;
        }
    }
}
