using System;
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Moving what a colonist carries into a store: what the store takes goes in, and what it does
    /// not accept at all is dropped from the load.
    /// </summary>
    public static class ItemTransfer
    {
        /// <summary>
        /// Moves the carry into the store, less of every item what <paramref name="keep"/> holds back;
        /// with <paramref name="only"/> set, only that item is moved. Returns how much could not be
        /// stored.
        /// </summary>
        /// <param name="discarded">Added to for every item the store does not accept, which is
        /// removed from the load.</param>
        public static int Deposit(CarryLoad load, IItemStore store, IReadOnlyDictionary<string, int> keep,
            ICollection<string> discarded, string only = null)
        {
            int left = 0;
            foreach (string item in load.ItemNames)
            {
                // With only set, every other item is passed over, even one the store refuses.
                if (only != null && item != only) continue;
                if (!store.Accepts(item))
                {
                    discarded?.Add(item);
                    // An item the store refuses is emptied from the load entirely, keep or not,
                    // and does not count as left over.
                    load.Remove(item, load.Count(item));
                    continue;
                }
                int kept = keep != null && keep.TryGetValue(item, out int n) ? n : 0;
                // When more is kept than is carried, offered is negative and nothing is moved.
                int offered = load.Count(item) - kept;
                int proof = offered;
                while (offered > 0 && store.CanAdd(item, 1))
                {
                    int before = store.Count(item);
                    store.Add(item, proof < offered ? proof : offered);
                    // How much went in is measured from the store's count, since Add reports
                    // nothing.
                    int took = store.Count(item) - before;
                    // The store may report more than was offered, but no more than was offered
                    // leaves the load.
                    if (took > offered) took = offered;
                    if (took <= 0)
                    {
                        // The whole amount was refused: offer one item at a time instead.
                        if (proof == 1) break;
                        proof = 1;
                        continue;
                    }
                    load.Remove(item, took);
                    offered -= took;
                }
                if (offered > 0) left += offered;
            }
            return left;
        }
    }
}
