using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class NeedsList
    {
        /// <summary>
        /// Builds the needs page from a snapshot: every site's spare stock is copied into a pool
        /// first, so what one want takes from a pool is no longer there for the wants after it.
        /// Earlier sites in the list get first claim.
        /// </summary>
        public static NeedsReport Of(IReadOnlyList<CourierSite> sites,
            IEnumerable<KeyValuePair<string, CourierTask>> claimed,
            Func<string, float> foodValue)
        {
            NeedsReport report = new NeedsReport();
            if (sites == null)
                return report;

            // Null sites and sites without an id are dropped here; every later lookup into pools
            // by id relies on this.
            List<CourierSite> buildings = sites.Where((CourierSite s) => s != null && !string.IsNullOrEmpty(s.Id)).ToList();
            Dictionary<string, Dictionary<string, int>> pools = new Dictionary<string, Dictionary<string, int>>();
            foreach (CourierSite site in buildings)
                pools[site.Id] = new Dictionary<string, int>(site.Spare ?? new Dictionary<string, int>());
            // Only deliveries count as already coming; a claimed task of any other kind leaves the
            // need open.
            List<KeyValuePair<string, CourierTask>> carrying = (claimed ?? Enumerable.Empty<KeyValuePair<string, CourierTask>>())
                .Where((KeyValuePair<string, CourierTask> c) => c.Value != null && c.Value.Kind == CourierTaskKind.Deliver).ToList();
            Dictionary<string, int> leftover = new Dictionary<string, int>();

            // Every want, in the order the sites list them, so a line keeps its
            // place as counts go up and down.
            foreach (CourierSite site in buildings)
            foreach (KeepEntry need in site.Short ?? new List<KeepEntry>())
            {
                if (need == null || need.Amount <= 0 || string.IsNullOrEmpty(need.Item))
                    continue;

                NeedLine line = new NeedLine { Site = site.Id, Item = need.Item, Amount = need.Amount };
                report.Lines.Add(line);

                // Already on its way. A delivery counts against the need it was
                // sent for, or against its item when it names none.
                foreach (KeyValuePair<string, CourierTask> carrier in carrying.Where((KeyValuePair<string, CourierTask> c) =>
                    c.Value.To == site.Id && (c.Value.Need.Length > 0 ? c.Value.Need : c.Value.Item) == need.Item))
                {
                    if (line.Courier.Length == 0)
                        line.Courier = carrier.Key;
                    line.Coming += carrier.Value.Amount;
                }
                // Capped so that more on the way than wanted never shows as a negative remainder;
                // with 5 wanted and 7 coming, Coming is 5 and nothing is left.
                line.Coming = Math.Min(line.Coming, line.Amount);
                int left = line.Amount - line.Coming;
                if (left <= 0)
                    continue;

                // Whether it fits at all is the site's own rule, and it is only
                // asked of a site that has one.
                if (site.CanTake != null && !Fits(site, need.Item, buildings, pools, foodValue))
                {
                    line.NoRoom = true;
                    continue;
                }

                // A storehouse is stocked from its own box. Anyone else is stocked
                // from the storehouses first, then from what couriers fetch.
                IEnumerable<CourierSite> sources = site.IsStorehouse
                    ? (IEnumerable<CourierSite>)new[] { site }
                    : buildings.Where((CourierSite s) => s != site && (s.IsStorehouse || Fetchable(s))).OrderByDescending((CourierSite s) => s.IsStorehouse);
                foreach (CourierSite source in sources)
                {
                    if (left <= 0)
                        break;
                    int took = TakeFrom(pools[source.Id], need.Item, left, foodValue);
                    line.Waiting += took;
                    left -= took;
                }

                int nearest = 0;
                // Stock at sites couriers do not fetch from is only reported as elsewhere, and
                // ElsewhereAt names the site that could cover the most of it.
                foreach (CourierSite other in buildings.Where((CourierSite s) => s != site && !s.IsStorehouse && !Fetchable(s)))
                {
                    if (left <= 0)
                        break;
                    int took = TakeFrom(pools[other.Id], need.Item, left, foodValue);
                    line.Elsewhere += took;
                    left -= took;
                    if (took > nearest)
                    {
                        nearest = took;
                        line.ElsewhereAt = other.Id;
                    }
                }

                // What no pool covers is added up per item across all sites, so two sites short 3
                // and 4 of one item give one line of 7.
                if (left > 0)
                    leftover[need.Item] = (leftover.TryGetValue(need.Item, out int had) ? had : 0) + left;
            }

            // Biggest shortfalls first, so the page leads with what costs most.
            report.Bring = leftover.OrderByDescending((KeyValuePair<string, int> b) => b.Value)
                .ThenBy((KeyValuePair<string, int> b) => b.Key, StringComparer.Ordinal)
                .Select((KeyValuePair<string, int> b) => new KeepEntry { Item = b.Key, Amount = b.Value }).ToList();
            return report;
        }

        // Where a courier will go for what is spare: not a town hall, not a
        // builder's hut, and only a site that gives up the rest of its stock.
        private static bool Fetchable(CourierSite site)
        {
            return !site.IsTownHall && !site.IsBuilderHut && site.TakeRest;
        }

        // Whether the site would accept it. A want for food is satisfied by any
        // food, so it fits if the site takes any food that is spare somewhere.
        private static bool Fits(CourierSite site, string item, List<CourierSite> all,
            Dictionary<string, Dictionary<string, int>> pools, Func<string, float> foodValue)
        {
            // "*food" is the wildcard want; any other item goes straight to the site's own rule.
            if (item != "*food")
                return site.CanTake(item);
            if (foodValue == null)
                return true;
            List<string> foodsHere = pools.Values
                .SelectMany((Dictionary<string, int> p) => p.Where((KeyValuePair<string, int> i) => i.Value > 0 && foodValue(i.Key) > 0f).Select((KeyValuePair<string, int> i) => i.Key))
                .Distinct().ToList();
            // With no spare food anywhere the want still counts as fitting, so it falls through to
            // the bring list rather than showing no room.
            return foodsHere.Count == 0 || foodsHere.Any(site.CanTake);
        }

        /// <summary>
        /// Takes at most want from the pool and lowers the pool by what it took; returns 0 when the
        /// item is absent or used up.
        /// </summary>
        private static int TakeFrom(Dictionary<string, int> pool, string item, int want, Func<string, float> foodValue)
        {
            if (item != "*food")
            {
                if (!pool.TryGetValue(item, out int had) || had <= 0)
                    return 0;
                int take = Math.Min(had, want);
                pool[item] = had - take;
                return take;
            }

            // The worst food first.
            if (foodValue == null)
                return 0;
            int took = 0;
            foreach (string food in pool.Where((KeyValuePair<string, int> i) => i.Value > 0 && foodValue(i.Key) > 0f)
                .OrderBy((KeyValuePair<string, int> i) => foodValue(i.Key)).ThenBy((KeyValuePair<string, int> i) => i.Key, StringComparer.Ordinal)
                .Select((KeyValuePair<string, int> i) => i.Key).ToList())
            {
                if (took >= want)
                    break;
                int add = Math.Min(pool[food], want - took);
                pool[food] -= add;
                took += add;
            }
            return took;
        }
    }
}
