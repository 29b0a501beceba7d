using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What is being carried: plain item names with a count, independent of the game's item instances.
    /// </summary>
    public sealed class CarryLoad
    {
        /// <summary>The most one item name may stand for.</summary>
        public const int MaxCount = 1000000;

        private readonly SortedDictionary<string, int> _items = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Summing as long and capping at int.MaxValue keeps many large counts from wrapping
        /// negative.
        /// </summary>
        public int Total => (int)Math.Min(int.MaxValue, _items.Values.Sum(n => (long)n));
        /// <summary>
        /// A copy of the keys, so the load can be changed while this list is walked.
        /// </summary>
        public IEnumerable<string> ItemNames => _items.Keys.ToList();

        public int Count(string item)
        {
            return item != null && _items.TryGetValue(item, out int n) ? n : 0;
        }

        /// <summary>
        /// Adds to an item's count, capped at <see cref="MaxCount"/>; amounts of zero or less are ignored.
        /// </summary>
        public void Add(string item, int amount)
        {
            if (string.IsNullOrEmpty(item)) throw new ArgumentException("Item name is required.", nameof(item));
            if (amount <= 0) return;
            // Adding as long before the cap stops int overflow, e.g. 999,999 + int.MaxValue stays
            // at 1,000,000.
            _items[item] = (int)Math.Min((long)MaxCount, (long)Count(item) + amount);
        }

        /// <summary>Takes up to <paramref name="amount"/>; returns what was taken (possibly fewer).</summary>
        public int Remove(string item, int amount)
        {
            int held = Count(item);
            int taken = Math.Min(held, Math.Max(0, amount));
            if (taken == 0) return 0;
            // An item reaching zero is removed, so no name is ever stored with a count of zero.
            if (held == taken) _items.Remove(item);
            else _items[item] = held - taken;
            return taken;
        }

        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>What is carried beyond what must be kept.</summary>
        public CarryLoad Beyond(IReadOnlyDictionary<string, int> keep)
        {
            var extra = new CarryLoad();
            // A keep above the held count gives zero or less, which Add ignores, so the item
            // leaves the result rather than going negative.
            foreach (var kv in _items) extra.Add(kv.Key, kv.Value - (keep != null && keep.TryGetValue(kv.Key, out int k) ? k : 0));
            return extra;
        }

        public static CarryLoad Together(CarryLoad a, CarryLoad b)
        {
            var all = new CarryLoad();
            foreach (CarryLoad load in new[] { a, b })
                if (load != null) foreach (var kv in load._items) all.Add(kv.Key, kv.Value);
            return all;
        }

        public string Serialize()
        {
            // Names containing ',' would split wrongly when read back; ':' is safe because reading
            // splits at the last one.
            return string.Join(",", _items.Select(kv => kv.Key + ":" + kv.Value));
        }

        public static CarryLoad Deserialize(string text)
        {
            var load = new CarryLoad();
            if (string.IsNullOrEmpty(text)) return load;
            foreach (string e in text.Split(','))
            {
                int at = e.LastIndexOf(':');
                // Entries that fail to parse are skipped one by one instead of failing the whole
                // text.
                if (at > 0 && int.TryParse(e.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    load.Add(e.Substring(0, at), n);
            }
            return load;
        }
    }
}
