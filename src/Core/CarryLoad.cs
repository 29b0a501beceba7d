/*
 * Holds a settler's load as counts per item name. Only positive counts are kept, and each is
 * capped at MaxCount. Beyond and Together build new loads and leave their inputs alone. Serialize
 * writes "name:count" pairs joined by commas in ordinal name order, and Deserialize reads that
 * form back through Add, so the same limits apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What a settler is carrying: a count per item name, kept in name order,
    /// with a text form for saving.
    /// </summary>
    public sealed class CarryLoad
    {
        /// <summary>
        /// With ordinal comparison, names are case-sensitive and their order doesn't depend on
        /// culture, so saved text stays the same on every machine.
        /// </summary>
        private readonly SortedDictionary<string, int> _items = new SortedDictionary<string, int>(StringComparer.Ordinal);

        public int Count(string item)
        {
            // A null or unknown item counts as 0.
            int n; return item != null && _items.TryGetValue(item, out n) ? n : 0;
        }

        public int Total
        {
            // Summing as long keeps many large counts from overflowing; the total is then clamped
            // to int.MaxValue.
            get { return (int)Math.Min(int.MaxValue, _items.Values.Sum(n => (long)n)); }
        }

        /// <summary>
        /// A copy, so callers can change the load while looping over the names.
        /// </summary>
        public IEnumerable<string> ItemNames { get { return _items.Keys.ToList(); } }

        /// <summary>No count goes past this.</summary>
        public const int MaxCount = 1000000;

        public void Add(string item, int amount)
        {
            if (string.IsNullOrEmpty(item)) throw new ArgumentException("Item name is required.", "item");
            if (amount <= 0) return;
            // The sum is taken as long and capped: holding 999,990 and adding 50 gives 1,000,000.
            _items[item] = (int)Math.Min(MaxCount, (long)Count(item) + amount);
        }

        /// <summary>Takes up to the asking and returns how many were taken.</summary>
        public int Remove(string item, int amount)
        {
            int held = Count(item);
            // A negative request takes nothing, and a request above the held count takes only what
            // is held.
            int take = Math.Min(held, Math.Max(0, amount));
            if (take == 0) return 0;
            // An entry that reaches zero is removed, so every stored count stays positive.
            if (held == take) _items.Remove(item); else _items[item] = held - take;
            return take;
        }

        public void Clear() { _items.Clear(); }

        /// <summary>
        /// What is left once what is to be kept is counted off: the amount over
        /// the keep, or the whole of an item the keep says nothing about.
        /// </summary>
        public CarryLoad Beyond(IReadOnlyDictionary<string, int> keep)
        {
            var beyond = new CarryLoad();
            foreach (KeyValuePair<string, int> kv in _items)
            {
                int wanted;
                // Add ignores amounts of zero or less, so an item at or under its keep disappears:
                // 10 wood with a keep of 4 gives 6, and with a keep of 12 gives none.
                beyond.Add(kv.Key, kv.Value - (keep != null && keep.TryGetValue(kv.Key, out wanted) ? wanted : 0));
            }
            return beyond;
        }

        public static CarryLoad Together(CarryLoad a, CarryLoad b)
        {
            var sum = new CarryLoad();
            foreach (CarryLoad part in new[] { a, b })
                if (part == null) continue;
                else foreach (KeyValuePair<string, int> kv in part._items) sum.Add(kv.Key, kv.Value);
            // Nulls are skipped, and counts for the same item add up, capped at MaxCount.
            return sum;
        }

        public string Serialize()
        {
            return string.Join(",", _items.Select(kv => kv.Key + ":" + kv.Value));
        }

        public static CarryLoad Deserialize(string text)
        {
            var load = new CarryLoad();
            if (string.IsNullOrEmpty(text)) return load;
            foreach (string part in text.Split(','))
            {
                // LastIndexOf lets a name keep its own colons, and at > 0 rejects an empty name.
                // Parts that are malformed or not numbers are skipped, and Add drops zero or
                // negative counts.
                int at = part.LastIndexOf(':');
                int n;
                if (at > 0 && int.TryParse(part.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    load.Add(part.Substring(0, at), n);
            }
            return load;
        }
    }
}
