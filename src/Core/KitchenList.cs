/*
 * Holds the wanted dishes with their amounts, capped at 999 each and 200 entries. It round-trips
 * them through text of the form "Mead:3;Stew:12".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class KitchenEntry
    {
        public string Dish = "";
        public int Amount;
    }

    public sealed class KitchenList
    {
        public const int MaxAmount = 999;
        public const int MaxDecoded = 200;

        private readonly List<KitchenEntry> _entries = new List<KitchenEntry>();

        public IReadOnlyList<KitchenEntry> Entries { get { return _entries; } }

        public int Amount(string dish)
        {
            var entry = _entries.FirstOrDefault(e => e.Dish == dish);
            return entry == null ? 0 : entry.Amount;
        }

        public static bool MayHold(string dish)
        {
            // Rejects names that could not survive a save: ';' separates slots, and Decode trims
            // names. A ':' is allowed, since Decode splits at the last colon and the amount never
            // contains one.
            return !string.IsNullOrEmpty(dish) && dish.IndexOf(';') < 0 && dish.Trim() == dish;
        }

        public void SetAmount(string dish, int amount)
        {
            if (!MayHold(dish)) return;
            int n = Math.Min(MaxAmount, amount);
            var e = _entries.FirstOrDefault(x => x.Dish == dish);
            // A zero or negative amount removes the dish. A new dish beyond 200 entries is dropped
            // silently.
            if (n <= 0) { _entries.RemoveAll(x => x.Dish == dish); return; }
            if (e != null) { e.Amount = n; return; }
            if (_entries.Count < MaxDecoded) _entries.Add(new KitchenEntry { Dish = dish, Amount = n });
        }

        public string Encode()
        {
            return string.Join(";", _entries.Select(e => e.Dish + ":" + e.Amount.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        public static KitchenList Decode(string saved)
        {
            var list = new KitchenList();
            if (string.IsNullOrEmpty(saved)) return list;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Bad slots are skipped rather than failing: no colon, an empty name, a repeat of an
            // earlier dish (the first wins), an unparsable or overflowing number, or a
            // non-positive amount. "Mead:3;Mead:5;Stew:0;Bread:1500" decodes to Mead 3 and Bread
            // 999.
            foreach (string slot in saved.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (list._entries.Count >= MaxDecoded) break;
                int colon = slot.LastIndexOf(':');
                if (colon <= 0) continue;
                string dish = slot.Substring(0, colon).Trim();
                int n;
                if (dish.Length == 0 || seen.Contains(dish)) continue;
                if (!int.TryParse(slot.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) continue;
                if (n <= 0) continue;
                seen.Add(dish);
                list._entries.Add(new KitchenEntry { Dish = dish, Amount = Math.Min(MaxAmount, n) });
            }
            return list;
        }
    }
}
