/*
 * Plans which stores a builder visits for the materials of the coming builds before setting out.
 * Plan adds up the item needs of as many upcoming builds as one carry holds. It takes what is not
 * already carried from the stores in index order and lists the pick-ups sorted by store.
 * Shortfalls are reported for the first build only. CanBuild checks a single build against what is
 * carried.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One pick-up: how much of an item to take from which store.</summary>
    public sealed class FetchStep
    {
        public FetchStep(int store, string item, int amount)
        {
            Store = store;
            Item = item;
            Amount = amount;
        }

        public int Store { get; }

        public string Item { get; }

        public int Amount { get; }
    }

    public sealed class MaterialPlan
    {
        /// <summary>
        /// Pick-ups in visiting order, by store index.
        /// </summary>
        public List<FetchStep> Steps = new List<FetchStep>();

        /// <summary>
        /// Amounts by which the first build's needs exceed everything carried and stored, keyed by
        /// item.
        /// </summary>
        public Dictionary<string, int> Missing = new Dictionary<string, int>();
    }

    /// <summary>
    /// Pick up the whole upcoming list across stores before the walk, as far as one
    /// carry allows.
    /// </summary>
    public static class MaterialPlanner
    {
        public static bool CanBuild(IReadOnlyDictionary<string, int> needs, CarryLoad carried)
        {
            // An empty set of needs always counts as buildable.
            return needs.All(n => carried.Count(n.Key) >= n.Value);
        }

        public static MaterialPlan Plan(IReadOnlyList<IReadOnlyDictionary<string, int>> upcoming, CarryLoad carried, int capacity, IReadOnlyList<IReadOnlyDictionary<string, int>> stores)
        {
            var plan = new MaterialPlan();
            if (upcoming.Count == 0)
            {
                return plan;
            }

            // The first build always counts; later ones only while they fit the carry.
            var wanted = new Dictionary<string, int>();
            int total = 0;
            for (int i = 0; i < upcoming.Count; i++)
            {
                int size = upcoming[i].Values.Sum();
                // Builds are added in order and the loop stops at the first one that does not fit,
                // rather than skipping it. Example: capacity 10 with builds of 6 and 5 items keeps
                // only the first, since 6 + 5 is over 10.
                if (i > 0 && total + size > capacity)
                {
                    break;
                }
                foreach (KeyValuePair<string, int> need in upcoming[i])
                {
                    wanted[need.Key] = Get(wanted, need.Key) + need.Value;
                }
                total += size;
            }

            // Copies of the store contents are drawn down as pick-ups are planned, so one store's
            // stock is never promised twice.
            List<Dictionary<string, int>> left = stores.Select(s => s.ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
            // Items are planned in ordinal name order so the same input always gives the same
            // steps.
            foreach (KeyValuePair<string, int> need in wanted.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                int still = need.Value - carried.Count(need.Key);
                // Stores are drained in index order. Example: need 6 wood, carrying 2, stores
                // holding 3 and 5 give 3 from store 0 and 1 from store 1.
                for (int store = 0; store < left.Count && still > 0; store++)
                {
                    int take = Math.Min(still, Get(left[store], need.Key));
                    if (take <= 0)
                    {
                        continue;
                    }
                    plan.Steps.Add(new FetchStep(store, need.Key, take));
                    left[store][need.Key] -= take;
                    still -= take;
                }
            }

            // OrderBy is stable, so steps within one store keep their item name order.
            plan.Steps = plan.Steps.OrderBy(step => step.Store).ToList();

            foreach (KeyValuePair<string, int> need in upcoming[0])
            {
                // Checked against the full store contents, not what is left after planning, and
                // only for the first build.
                int available = carried.Count(need.Key) + stores.Sum(s => Get(s, need.Key));
                if (available < need.Value)
                {
                    plan.Missing[need.Key] = need.Value - available;
                }
            }
            return plan;
        }

        private static int Get(IReadOnlyDictionary<string, int> items, string key)
        {
            int value;
            return items.TryGetValue(key, out value) ? value : 0;
        }

        private static int Get(Dictionary<string, int> items, string key)
        {
            int value;
            return items.TryGetValue(key, out value) ? value : 0;
        }
    }
}
