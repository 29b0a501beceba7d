/*
 * Builds a needs report for courier sites. For every shortage a site lists, it first subtracts the
 * deliveries already claimed for that site. It then draws the rest from copies of the sites' spare
 * stock, and totals whatever is still missing per item into the list of things to bring in. All
 * state lives inside Of: each site gets a pool dictionary, and TakeFrom drains those pools as the
 * loop goes, so sites earlier in the list get first claim on any stock. Fits and Fetchable decide
 * whether a shortage can be stored at all, and which sites count as ready stock rather than other
 * yards. The item name "*food" stands for any item with a positive food value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One need in the list: who wants it, how much, who is bringing it.</summary>
    public sealed class NeedLine
    {
        public string Site = "";    // the site that wants it
        public string Item = "";
        public int Amount;           // still to come
        public int Coming;           // being carried already, by someone incoming
        public string Courier = "";  // the first courier going for it
        /// <summary>
        /// Filled from storehouses and fetchable sites, or only from the site's own pool when the
        /// site is itself a storehouse.
        /// </summary>
        public int Waiting;          // what a storehouse or a fetchable site has
        public int Elsewhere;        // what another yard has that is not fetched from
        public string ElsewhereAt = "";
        public bool NoRoom;          // nowhere for it
    }

    /// <summary>
    /// What the sites need from outside, and how much of it is already to hand.
    ///
    /// Deliveries already claimed for a site count as coming. The rest is taken from
    /// the stock of storehouses and fetchable sites (or a storehouse's own stock), then
    /// from the other yards. Each pool is counted once, so two sites wanting the same
    /// item do not both count it. What is still missing is what has to be brought in.
    /// </summary>
    public static class NeedsList
    {
        /// claimed: the claimed courier tasks by key; only deliveries count.
        public static NeedsReport Of(
            IReadOnlyList<CourierSite> sites,
            IEnumerable<KeyValuePair<string, CourierTask>> claimed,
            Func<string, float> foodValue)
        {
            var report = new NeedsReport();
            if (sites == null) return report;
            // Sites without an id are dropped here, because pools are keyed by id and every later
            // pool lookup expects the key to exist.
            var list = sites.Where(s => s != null && !string.IsNullOrEmpty(s.Id)).ToList();
            var pools = new Dictionary<string, Dictionary<string, int>>();
            // Each pool is a copy, so draining it leaves the site's own Spare untouched; pools are
            // shared across all lines, so a unit taken for one line is gone for the next.
            foreach (var s in list) pools[s.Id] = new Dictionary<string, int>(s.Spare ?? new Dictionary<string, int>());
            // Only Deliver tasks count as coming; claimed tasks of any other kind are ignored.
            var incoming = (claimed ?? Enumerable.Empty<KeyValuePair<string, CourierTask>>())
                .Where(c => c.Value != null && c.Value.Kind == CourierTaskKind.Deliver).ToList();
            var buy = new Dictionary<string, int>();

            foreach (var site in list)
            {
                foreach (var need in site.Short ?? new List<KeepEntry>())
                {
                    if (need == null || need.Amount <= 0 || string.IsNullOrEmpty(need.Item)) continue;
                    var line = new NeedLine { Site = site.Id, Item = need.Item, Amount = need.Amount };
                    report.Lines.Add(line);

                    // What is already on its way, and who is bringing it.
                    foreach (var t in incoming.Where(c => c.Value.To == site.Id
                        && (c.Value.Need.Length > 0 ? c.Value.Need : c.Value.Item) == need.Item))
                    {
                        // A task matches on its Need when that is set, otherwise on its Item; the
                        // first match's key is kept as the courier, and later matches only add to
                        // Coming.
                        if (line.Courier.Length == 0) line.Courier = t.Key;
                        line.Coming += t.Value.Amount;
                    }
                    // Capped so that over-claimed deliveries cannot make still negative; for
                    // example, Amount 5 with 8 coming gives Coming 5 and still 0, and the line
                    // ends here.
                    line.Coming = Math.Min(line.Coming, line.Amount);
                    var still = line.Amount - line.Coming;
                    if (still <= 0) continue;

                    // Checked only when the site has a CanTake filter; a need it cannot hold is
                    // marked NoRoom and draws from no pool and adds nothing to the bring list.
                    if (site.CanTake != null && !Fits(site, need.Item, list, pools, foodValue))
                    {
                        line.NoRoom = true;
                        continue;
                    }

                    // Storehouses first, then fetchable sites; a storehouse uses its own stock.
                    IEnumerable<CourierSite> order;
                    // For a normal site, the descending sort on IsStorehouse puts storehouses
                    // before fetchable sites; a storehouse only counts what is in its own pool.
                    if (!site.IsStorehouse)
                    {
                        order = list.Where(s => s != site && (s.IsStorehouse || Fetchable(s)))
                            .OrderByDescending(s => s.IsStorehouse);
                    }
                    else order = new[] { site };
                    foreach (var give in order)
                    {
                        if (still <= 0) break;
                        // Example: with still 10, a storehouse holding 4 gives Waiting 4 and still
                        // 6; a fetchable site holding 9 then gives 6 more and keeps 3 for later
                        // lines.
                        var taken = TakeFrom(pools[give.Id], need.Item, still, foodValue);
                        line.Waiting += taken;
                        still -= taken;
                    }
                    // Other yards are sites that are neither storehouses nor fetchable;
                    // ElsewhereAt names the yard that gave the most, and ties keep the first such
                    // yard.
                    int best = 0;
                    foreach (var other in list.Where(s => s != site && !s.IsStorehouse && !Fetchable(s)))
                    {
                        if (still <= 0) break;
                        var taken = TakeFrom(pools[other.Id], need.Item, still, foodValue);
                        line.Elsewhere += taken;
                        still -= taken;
                        if (taken > best) { best = taken; line.ElsewhereAt = other.Id; }
                    }
                    // Leftover shortage is summed per item across all sites, so two sites short 3
                    // and 2 of one item give 5 in the bring list.
                    if (still > 0) buy[need.Item] = (buy.TryGetValue(need.Item, out var b) ? b : 0) + still;
                }
            }

            // Largest amount first, with ties broken by ordinal item name so the order does not
            // vary between runs.
            report.Bring = buy.OrderByDescending(b => b.Value).ThenBy(b => b.Key, StringComparer.Ordinal)
                .Select(b => new KeepEntry { Item = b.Key, Amount = b.Value }).ToList();
            return report;
        }

        /// <summary>A site whose leftovers may be taken: not the town hall, not a builder's hut.</summary>
        private static bool Fetchable(CourierSite site)
            => !site.IsTownHall && !site.IsBuilderHut && site.TakeRest;

        /// <summary>
        /// For a named item this is just CanTake. For "*food" with no food function, the need fits;
        /// otherwise it fits when no pool holds any food, or when the site accepts at least one
        /// food item found in some pool.
        /// </summary>
        private static bool Fits(CourierSite site, string item, List<CourierSite> all,
            Dictionary<string, Dictionary<string, int>> pools, Func<string, float> foodValue)
        {
            if (item != "*food") return site.CanTake(item);
            if (foodValue == null) return true;
            var food = pools.Values.SelectMany(p => p.Where(i => i.Value > 0 && foodValue(i.Key) > 0f).Select(i => i.Key))
                .Distinct().ToList();
            return food.Count == 0 || food.Any(site.CanTake);
        }

        /// <summary>Takes from one pool, the lowest food value first; the stock goes with it.</summary>
        private static int TakeFrom(Dictionary<string, int> pool, string item, int want, Func<string, float> foodValue)
        {
            // A named item is taken from its own key, at most want, and the pool keeps the rest.
            if (item != "*food")
            {
                if (!pool.TryGetValue(item, out var have) || have <= 0) return 0;
                int t = Math.Min(have, want);
                pool[item] = have - t;
                return t;
            }
            // Without a food function nothing counts as food, so "*food" takes nothing from any
            // pool.
            if (foodValue == null) return 0;
            int taken = 0;
            // Food is drained from the lowest food value up, ties by name, with keys copied to a
            // list first because the loop writes to the pool; for example, want 5 from 3 of value
            // 1 and 4 of value 2 takes all 3, then 2.
            foreach (var key in pool.Where(i => i.Value > 0 && foodValue(i.Key) > 0f)
                .OrderBy(i => foodValue(i.Key)).ThenBy(i => i.Key, StringComparer.Ordinal)
                .Select(i => i.Key).ToList())
            {
                if (taken >= want) break;
                int t = Math.Min(pool[key], want - taken);
                pool[key] -= t;
                taken += t;
            }
            return taken;
        }
    }
}
