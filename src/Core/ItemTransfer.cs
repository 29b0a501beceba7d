/*
 * Moves each carried item, or only the named one, into a store until the store stops taking it.
 * Items the store refuses leave the load entirely, and the keep reserve is never counted as
 * available.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Putting what someone's carrying in a store: everything that fits, the keep amount left
    // alone, and what the store won't accept discarded. `only` is one name, or null for all of
    // them. Returns how many there was no room for.
    public static class ItemTransfer
    {
        public static int Deposit(CarryLoad load, IItemStore store, IReadOnlyDictionary<string, int> keep,
                                  ICollection<string> discarded, string only = null)
        {
            int left = 0;
            foreach (string item in load.ItemNames)
            {
                if (only != null && item != only) continue;
                if (!store.Accepts(item))
                {
                    if (discarded != null) discarded.Add(item);
                    load.Remove(item, load.Count(item));
                    continue;
                }
                // Refused items are removed whole, reserve included. If the load holds less than
                // the reserve, have is negative and nothing is counted as left over.
                int reserve = keep != null && keep.TryGetValue(item, out var n) ? n : 0;
                int have = load.Count(item) - reserve;
                int like = have;
                while (have > 0 && store.CanAdd(item, 1))
                {
                    int before = store.Count(item);
                    // This adds whichever is smaller, like or have. The store's own count shows
                    // how many really went in. Example: 10 carried and 3 kept leaves 7; if 4 go
                    // in, the next try offers the remaining 3.
                    store.Add(item, like < have ? like : have);
                    int added = store.Count(item) - before;
                    if (added > have) added = have;
                    if (added <= 0)
                    {
                        // Nothing went in at that amount: try one at a time, and stop when even
                        // one doesn't go in.
                        if (like == 1) break;
                        like = 1;
                        continue;
                    }
                    load.Remove(item, added);
                    have -= added;
                }
                if (have > 0) left += have;
            }
            return left;
        }
    }
}
