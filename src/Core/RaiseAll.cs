/*
 * Drives the raise-all upgrade run. Make builds the ordered list of huts below a target level,
 * Next picks the one to order now, Asked records that order, and Update, fed fresh hut snapshots,
 * keeps or drops each entry. RaiseEntry carries per-hut memory between calls and through saves via
 * RaiseList.Encode and Decode, while RaiseHut is the caller's current view of a hut, looked up by
 * id. The cost helpers sum per-level needs, subtract what stores hold beyond open orders, and
 * shape the result into rows and a form for display. ArmUntil and Armed give the button a short
 * confirm window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Per-hut memory of the run, written into the saved text by RaiseList.Encode.
    /// </summary>
    public sealed class RaiseEntry
    {
        public string Id = "";

        /// <summary>
        /// Asked is the level last ordered, and is 0 while no order is pending. Seen turns true
        /// once Update finds that order open or taking items. Tries counts orders that never showed
        /// up.
        /// </summary>
        public int Asked;
        public bool Seen;
        public int Tries;

        /// <summary>
        /// Snapshot of RaiseHut.Took when the order was placed, so Update can tell whether items
        /// arrived since.
        /// </summary>
        public int TookBefore;
    }

    public sealed class RaiseList
    {
        public int Level;

        public List<RaiseEntry> Huts = new List<RaiseEntry>();

        /// <summary>
        /// Writes "level|id:asked:seen:tries:took,..." with invariant digits. Level 3 with hut h1
        /// asked 2, seen, 1 try and took 4 gives "3|h1:2:1:1:4".
        /// </summary>
        public string Encode()
        {
            return Level.ToString(CultureInfo.InvariantCulture) + "|"
                 + string.Join(",", System.Linq.Enumerable.ToArray(
                       System.Linq.Enumerable.Select(Huts, h => h.Id + ":" + Int(h.Asked)
                           + ":" + (h.Seen ? "1" : "0") + ":" + Int(h.Tries)
                           + ":" + Int(h.TookBefore))));
        }

        private static string Int(int n)
            => n.ToString(CultureInfo.InvariantCulture);

        private static bool TryInt(string text, out int n)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);

        /// <summary>
        /// Returns null for empty text, a missing bar, a bad level or any unreadable entry. Text
        /// that ends at the bar gives an empty list.
        /// </summary>
        public static RaiseList Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int bar = text.IndexOf('|');
            if (bar < 0 || !int.TryParse(text.Substring(0, bar), NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out int level))
                return null;
            var list = new RaiseList { Level = level };
            string rest = text.Substring(bar + 1);
            if (rest.Length == 0) return list;
            foreach (var entry in rest.Split(','))
            {
                // Numbers are read from the end, so an id holding colons is joined back whole.
                // Entries of five or more parts take four numbers, four-part entries lack
                // TookBefore, and the last form keeps only id and Asked. Seen is true only for 1.
                var part = entry.Split(':');
                if (part.Length >= 5
                    && TryInt(part[part.Length - 4], out int asked)
                    && TryInt(part[part.Length - 3], out int seen)
                    && TryInt(part[part.Length - 2], out int tries)
                    && TryInt(part[part.Length - 1], out int took))
                    list.Huts.Add(new RaiseEntry
                    {
                        Id = string.Join(":", part, 0, part.Length - 4),
                        Asked = asked, Seen = seen == 1, Tries = tries, TookBefore = took
                    });
                else if (part.Length >= 4
                    && TryInt(part[part.Length - 3], out asked)
                    && TryInt(part[part.Length - 2], out seen)
                    && TryInt(part[part.Length - 1], out tries))
                    list.Huts.Add(new RaiseEntry
                    {
                        Id = string.Join(":", part, 0, part.Length - 3),
                        Asked = asked, Seen = seen == 1, Tries = tries
                    });
                else
                {
                    // sep <= 0 rejects entries with no colon or with an empty id.
                    int sep = entry.LastIndexOf(':');
                    if (sep <= 0 || !TryInt(entry.Substring(sep + 1), out asked))
                        return null;
                    list.Huts.Add(new RaiseEntry { Id = entry.Substring(0, sep), Asked = asked });
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Caller's current view of a hut, looked up by id in Update and Next.
    /// </summary>
    public sealed class RaiseHut
    {
        public string Id = "";
        public bool IsBuilderHut;
        public int Level;
        public float Distance;
        public bool OpenOrder;
        public bool CanGoUp;
        public bool Gone;
        public bool Stuck;
        /// <summary>
        /// Unloaded huts are skipped by Next and carried over untouched by Update, so a hut out of
        /// range keeps its place in the list.
        /// </summary>
        public bool Loaded = true;
        /// <summary>
        /// A rise above the entry's TookBefore counts as the order being seen.
        /// </summary>
        public int Took;
    }

    public sealed class RaiseCostRow
    {
        public string Item = "";
        public int Amount;
        public int ToBring;
    }

    public static class RaiseAll
    {
        public const float PassSeconds = 5f;
        public const float WaitSeconds = 60f;
        public const int MostTries = 5;
        public const float ArmSeconds = 5f;
        public const int NamedInOneList = 3;
        public const int NamedInTwoLists = 2;

        /// <summary>
        /// Armed stays true for ArmSeconds after arming: armed at 100 means Armed is true at 104.9
        /// and false at 105.
        /// </summary>
        public static float ArmUntil(float now) => now + ArmSeconds;

        public static bool Armed(float armedUntil, float now) => now < armedUntil;

        /// <summary>
        /// Stop shows whenever a run is going, even if nothing is left below the level. Otherwise
        /// the button hides when levels are off or no hut is below, and asks for a builder hut when
        /// there is none.
        /// </summary>
        public static RaiseAllButton Button(bool levelsOn, bool running,
                                            int hutsBelow, bool hasBuilderHut)
        {
            if (running) return RaiseAllButton.Stop;
            if (!levelsOn || hutsBelow <= 0) return RaiseAllButton.Hidden;
            return hasBuilderHut ? RaiseAllButton.Start : RaiseAllButton.NeedsBuilder;
        }

        /// <summary>
        /// Keeps huts that have an id and a level below the target. Builder huts lead, highest
        /// level first, then the rest go by distance, with ordinal id as the last tie-break so the
        /// order is stable. Entries start with nothing asked.
        /// </summary>
        public static RaiseList Make(int level, IEnumerable<RaiseHut> builtHuts)
            => new RaiseList
            {
                Level = level,
                Huts = (builtHuts ?? System.Linq.Enumerable.Empty<RaiseHut>())
                    .Where(h => h != null && !string.IsNullOrEmpty(h.Id) && h.Level < level)
                    .OrderBy(h => h.IsBuilderHut ? 0 : 1)
                    .ThenByDescending(h => h.IsBuilderHut ? h.Level : 0)
                    .ThenBy(h => h.Distance)
                    .ThenBy(h => h.Id, StringComparer.Ordinal)
                    .Select(h => new RaiseEntry { Id = h.Id }).ToList()
            };

        /// <summary>
        /// Builds a new list from copies and leaves the input untouched. Huts that can't be looked
        /// up or aren't loaded are carried over as they are.
        /// </summary>
        public static RaiseList Update(RaiseList list, Func<string, RaiseHut> hut)
        {
            if (list == null) return null;
            var next = new RaiseList { Level = list.Level };
            foreach (var asked in list.Huts)
            {
                var kept = new RaiseEntry
                {
                    Id = asked.Id, Asked = asked.Asked, Seen = asked.Seen,
                    Tries = asked.Tries, TookBefore = asked.TookBefore
                };
                var current = hut(kept.Id);
                if (current == null || !current.Loaded) { next.Huts.Add(kept); continue; }
                bool byHand = false;
                // An order counts as seen once it is open or once the hut has taken more than it
                // had when ordered.
                if (kept.Asked > 0 && (current.OpenOrder || current.Took > kept.TookBefore))
                    kept.Seen = true;

                // With no open order and the level still short of Asked: if the order was seen, it
                // went away without the raise and the hut is dropped. If it was never seen, Asked
                // resets so Next may order again, and a try is counted. For example, Asked 2, not
                // seen, level 1 and Took unchanged give Asked 0 and Tries plus one.
                if (kept.Asked > 0 && !current.OpenOrder && current.Level < kept.Asked)
                {
                    if (kept.Seen) byHand = true;
                    else { kept.Asked = 0; kept.Tries++; }
                }

                // Drops huts that are gone or stuck, huts already at the target, and huts that
                // reached MostTries, which is 5.
                if (current.Gone || current.Stuck
                    || current.Level >= list.Level || byHand
                    || kept.Tries >= MostTries) continue;
                next.Huts.Add(kept);
            }
            return next;
        }

        /// <summary>
        /// Counts a failed attempt on the first entry with that id; a null list or an unknown id
        /// does nothing.
        /// </summary>
        public static void Tried(RaiseList list, string id)
        {
            RaiseEntry hut = list == null
                ? null
                : System.Linq.Enumerable.FirstOrDefault(list.Huts, h => h.Id == id);
            if (hut != null) hut.Tries++;
        }

        /// <summary>
        /// Returns the first id in list order whose hut is loaded, present, free of an open order,
        /// able to go up, below target and not waiting on red. Returns "" when none qualifies.
        /// Stuck huts and spent tries are left for Update to remove.
        /// </summary>
        public static string Next(RaiseList list, Func<string, RaiseHut> hut,
                                  Func<string, bool> waitingRed)
        {
            if (list == null) return "";
            foreach (var asked in list.Huts)
            {
                var current = hut(asked.Id);
                if (current == null || !current.Loaded) continue;
                if (current.Gone || current.OpenOrder || !current.CanGoUp) continue;
                if (current.Level >= list.Level) continue;
                if (waitingRed(asked.Id)) continue;
                return asked.Id;
            }
            return "";
        }

        /// <summary>
        /// Sets up the Seen check in Update by clearing Seen and storing the hut's current Took.
        /// </summary>
        public static void Asked(RaiseList list, string id, int level, int tookBefore)
        {
            RaiseEntry hut = list == null
                ? null
                : System.Linq.Enumerable.FirstOrDefault(list.Huts, h => h.Id == id);
            if (hut == null) return;
            hut.Asked = level;
            hut.Seen = false;
            hut.TookBefore = tookBefore;
        }

        /// <summary>
        /// Nothing left to bring gives InHand. When every cost item is still wholly needed, the
        /// form is NoneInChests; when stores cover any part, it is OneToBring or SomeToBring by
        /// the count of items still to bring. Cost wood 10 and stone 4 with the same still to
        /// bring gives NoneInChests, while only wood 3 still to bring gives OneToBring.
        /// </summary>
        public static RaiseAllCost CostForm(
            IReadOnlyDictionary<string, int> cost,
            IReadOnlyDictionary<string, int> stillToBring)
        {
            if (stillToBring == null || stillToBring.Count == 0) return RaiseAllCost.InHand;
            bool whole = cost != null && cost.Count == stillToBring.Count
                && System.Linq.Enumerable.All(cost, kv =>
                    stillToBring.TryGetValue(kv.Key, out int need) && need == kv.Value);
            if (whole) return RaiseAllCost.NoneInChests;
            return stillToBring.Count == 1 ? RaiseAllCost.OneToBring : RaiseAllCost.SomeToBring;
        }

        /// <summary>
        /// Rows run largest amount first, then by item name in ordinal order. ToBring is 0 for
        /// items absent from stillToBring or when stillToBring is null.
        /// </summary>
        public static List<RaiseCostRow> CostRows(
            IReadOnlyDictionary<string, int> cost,
            IReadOnlyDictionary<string, int> stillToBring)
        {
            if (cost == null) return new List<RaiseCostRow>();
            return System.Linq.Enumerable.ToList(cost
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new RaiseCostRow
                {
                    Item = kv.Key, Amount = kv.Value,
                    ToBring = stillToBring != null
                        && stillToBring.TryGetValue(kv.Key, out int n) ? n : 0
                }));
        }

        /// <summary>
        /// Takes the first most rows in CostRows order, each with ToBring 0.
        /// </summary>
        public static List<RaiseCostRow> Named(
            IReadOnlyDictionary<string, int> items, int most)
            => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(CostRows(items, null), most));

        /// <summary>
        /// Counts the items left out, never below 0: 5 items with most 3 leaves 2.
        /// </summary>
        public static int NotNamed(IReadOnlyDictionary<string, int> items, int most)
            => Math.Max(0, (items?.Count ?? 0) - most);

        /// <summary>
        /// Adds each non-null level's needs into one total through NeedsTally.Add; null input gives
        /// an empty total.
        /// </summary>
        public static Dictionary<string, int> FullCost(
            IEnumerable<IReadOnlyDictionary<string, int>> perLevelNeeds)
        {
            var total = new Dictionary<string, int>();
            if (perLevelNeeds == null) return total;
            foreach (var needs in perLevelNeeds)
                if (needs != null) NeedsTally.Add(total, needs);
            return total;
        }

        /// <summary>
        /// Stores serve open orders first, and only the remainder counts toward the cost. Wood cost
        /// 10 with stores 12 and open orders 5 leaves 7 free, so 3 is still to bring. Fully covered
        /// items are left out, and all three dictionaries must be non-null.
        /// </summary>
        public static Dictionary<string, int> StillToBring(
            IReadOnlyDictionary<string, int> cost,
            IReadOnlyDictionary<string, int> openOrderNeeds,
            IReadOnlyDictionary<string, int> inStores)
        {
            var extra = new Dictionary<string, int>();
            foreach (var kv in cost)
            {
                int have = inStores.TryGetValue(kv.Key, out int h) ? h : 0;
                int claimed = openOrderNeeds.TryGetValue(kv.Key, out int c) ? c : 0;
                int free = Math.Max(0, have - claimed);
                if (kv.Value > free) extra[kv.Key] = kv.Value - free;
            }
            return extra;
        }
    }
}
