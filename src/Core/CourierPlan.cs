using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What the couriers do, decided from what the hall can see: deliver what
    /// sites lack, clear, pick up, drop off and sort. A `*food` need takes
    /// whatever the settlers eat. This only picks tasks.
    /// </summary>
    public static class CourierPlan
    {
        /// <summary>
        /// Shared empty map used when a site or the store reports no stock; it is only copied from,
        /// never written to.
        /// </summary>
        private static readonly Dictionary<string, int> s_none = new Dictionary<string, int>();

        /// <summary>
        /// `fits` is whether the recipient can take the item; null takes
        /// anything.
        /// </summary>
        private static string Pick(
            Dictionary<string, int> spare, string need,
            Func<string, float> foodValue, Func<string, bool> fits = null)
        {
            // No stock map or no named need means nothing can be picked.
            if (spare == null || string.IsNullOrEmpty(need))
            {
                return null;
            }
            // A named item matches only itself, and only while at least one is spare and the
            // recipient can take it.
            if (need != "*food")
            {
                int n;
                return spare.TryGetValue(need, out n) && n > 0 && (fits == null || fits(need))
                    ? need
                    : null;
            }
            // A `*food` need cannot be resolved without telling which items are food.
            if (foodValue == null)
            {
                return null;
            }
            // The lowest food value goes first, so the cheapest food is handed out. Ties break by
            // ordinal name, which keeps the plan the same from run to run.
            return spare
                .Where(i => i.Value > 0 && foodValue(i.Key) > 0f && (fits == null || fits(i.Key)))
                .OrderBy(i => foodValue(i.Key))
                .ThenBy(i => i.Key, StringComparer.Ordinal)
                .Select(i => i.Key)
                .FirstOrDefault();
        }

        private static int Total(Dictionary<string, int> spare)
        {
            // Negative counts are ignored, so a map holding only zero or negative entries totals
            // 0.
            return spare.Values.Where(n => n > 0).Sum();
        }

        private static void Take(Dictionary<string, int> from, string item, int amount)
        {
            int n;
            if (from.TryGetValue(item, out n))
            {
                // Clamped at 0, so taking more than is listed leaves 0, never a negative count. An
                // item not in the map is left untouched.
                from[item] = Math.Max(0, n - amount);
            }
        }

        private static float Distance(GroundPoint a, GroundPoint b)
        {
            // Only X and Z count; height plays no part in the distance.
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        /// <summary>
        /// What to haul, in priority order: deliveries for what the sites
        /// lack first; then, for a closed storehouse, only the clearing while
        /// it closes; for an open one urgent pickups from nearly full workers,
        /// drop-offs, pickups and, from level 3, sorting. Each task carries
        /// at most one load. `foodValue > 0` is whether an item is food.
        /// </summary>
        public static List<CourierTask> Tasks(IReadOnlyList<CourierSite> sites,
            StoreFacts store, int load, Func<string, float> foodValue)
        {
            var tasks = new List<CourierTask>();
            // A load of zero or less could never carry anything, so there are no tasks.
            if (sites == null || store == null || load <= 0)
            {
                return tasks;
            }
            var all = sites.Where(s => s != null && !string.IsNullOrEmpty(s.Id)).ToList();
            // A storehouse site only counts as the house when its Id matches the store. Without
            // one, distances are measured from the default point.
            var house = all.FirstOrDefault(s => s.IsStorehouse && s.Id == store.Id);
            var home = house != null ? house.At : default(GroundPoint);
            // Each site's spare is copied, so planning can spend it down without touching the
            // caller's data. A site reported twice under one Id keeps only the later entry.
            var spare = new Dictionary<string, Dictionary<string, int>>();
            foreach (var site in all)
            {
                spare[site.Id] = new Dictionary<string, int>(site.Spare ?? s_none);
            }
            // Spare taken from the storehouse is also taken from this copy, so step 2 does not
            // drop off goods already promised to a delivery.
            var inside = new Dictionary<string, int>(store.DropOff ?? s_none);
            var chests = (store.Chests ?? new List<StoreChest>()).Where(c => c != null && c.Items != null).ToList();
            var fromChests = new Dictionary<string, int>();
            // Chest stock is only offered while the store is open; a closed house cannot feed its
            // own shortages.
            if (store.Open)
            {
                foreach (var chest in chests)
                {
                    foreach (var i in chest.Items.Where(i => i.Value > 0))
                    {
                        int n;
                        fromChests[i.Key] = (fromChests.TryGetValue(i.Key, out n) ? n : 0) + i.Value;
                    }
                }
            }
            // 1. what the sites lack, nearest site first, taken from the
            //    storehouse's spare or else from the giver with the shortest
            //    run there and on to the recipient. A giver whose spare is
            //    already planned away is skipped.
            foreach (var site in all.OrderBy(s => Distance(home, s.At)))
            {
                foreach (var need in site.Short ?? new List<KeepEntry>())
                {
                    if (need == null || need.Amount <= 0)
                    {
                        continue;
                    }
                    var fits = site.CanTake;
                    CourierSite source = null;
                    string kind = null;
                    if (site == house)
                    {
                        // Nothing walks to itself: the storehouse covers its
                        // own shortage from its chests
                        kind = Pick(fromChests, need.Item, foodValue, fits);
                        // The chest total and the house's own spare both shrink, so the same goods
                        // are not promised twice.
                        if (kind != null)
                        {
                            // Example: load 20, need 50, chests hold 30 gives 20 this task. The
                            // rest of the need is not planned again in this pass.
                            var n = Math.Min(load, Math.Min(need.Amount, fromChests[kind]));
                            fromChests[kind] -= n;
                            Take(spare[house.Id], kind, n);
                            tasks.Add(new CourierTask
                            {
                                Kind = CourierTaskKind.Deliver,
                                From = house.Id,
                                To = house.Id,
                                Item = kind,
                                Need = need.Item,
                                Amount = n,
                            });
                        }
                        continue;
                    }
                    if (house != null)
                    {
                        // The house's spare is tried before any worker, even a nearer one.
                        kind = Pick(spare[house.Id], need.Item, foodValue, fits);
                    }
                    if (kind != null)
                    {
                        source = house;
                    }
                    else
                    {
                        // The storehouse's own spare first; failing that, the
                        // worker whose run from home to it and on to the
                        // recipient is shortest
                        float best = float.MaxValue;
                        foreach (var giver in all)
                        {
                            // Halls, builder huts, storehouses and workers that do not give up
                            // their rest are never givers.
                            if (giver == site || giver.IsTownHall || giver.IsBuilderHut || giver.IsStorehouse
                                || !giver.TakeRest)
                            {
                                continue;
                            }
                            var k = Pick(spare[giver.Id], need.Item, foodValue, fits);
                            if (k == null)
                            {
                                continue;
                            }
                            var d = Distance(home, giver.At) + Distance(giver.At, site.At);
                            // A giver must be shorter by more than 0.01 to win, so a near tie
                            // keeps the first giver found.
                            if (d >= best - 0.01f)
                            {
                                continue;
                            }
                            source = giver;
                            kind = k;
                            best = d;
                        }
                    }
                    if (source == null)
                    {
                        continue;
                    }
                    // The giver's spare is spent down, so a later need sees only what is left.
                    // Once it reaches 0, Pick skips that giver.
                    var amount = Math.Min(load, Math.Min(need.Amount, spare[source.Id][kind]));
                    spare[source.Id][kind] -= amount;
                    if (source == house)
                    {
                        Take(inside, kind, amount);
                    }
                    tasks.Add(new CourierTask
                    {
                        Kind = CourierTaskKind.Deliver,
                        From = source.Id,
                        To = site.Id,
                        Item = kind,
                        Need = need.Item,
                        Amount = amount,
                    });
                }
            }
            // 2. a closed storehouse only clears out while it is closing
            if (!store.Open)
            {
                // Deliveries planned above still stand; a closing store then only adds clearing
                // tasks.
                if (store.Closing)
                {
                    tasks.AddRange(Clear(all, house, home, store, load, foodValue));
                }
                return tasks;
            }
            // When the inside has no room there are no workers to pick up from, so neither urgent
            // nor normal pickups are planned.
            var workers = store.InsideHasRoom
                ? all.Where(s => s.IsProducer && s.TakeRest && !s.IsTownHall && !s.IsBuilderHut && !s.IsStorehouse).ToList()
                : new List<CourierSite>();
            // a worker at least three quarters full is picked up first,
            // fullest first
            var urgent = new HashSet<string>();
            // Fill is compared as a fraction, where 0.75 means three quarters.
            foreach (var site in workers.Where(s => s.Fill >= 0.75f).OrderByDescending(s => s.Fill))
            {
                // Counted after deliveries took their share, so a worker whose spare was all
                // promised away is not picked up.
                var n = Total(spare[site.Id]);
                if (n > 0)
                {
                    urgent.Add(site.Id);
                    tasks.Add(new CourierTask
                    {
                        Kind = CourierTaskKind.UrgentPickup,
                        From = site.Id,
                        To = store.Id,
                        Amount = Math.Min(load, n),
                    });
                }
            }
            if (store.InsideHasRoom)
            {
                // Items are ordered by name so repeated plans list drop-offs in the same order.
                foreach (var i in inside.Where(i => i.Value > 0).OrderBy(i => i.Key, StringComparer.Ordinal))
                {
                    tasks.Add(new CourierTask
                    {
                        Kind = CourierTaskKind.DropOff,
                        From = store.Id,
                        To = store.Id,
                        Item = i.Key,
                        Amount = Math.Min(load, i.Value),
                    });
                }
            }
            // the other workers with at least ten spare, most spare first
            foreach (var site in workers.Where(s => !urgent.Contains(s.Id) && Total(spare[s.Id]) >= 10)
                .OrderByDescending(s => Total(spare[s.Id])))
            {
                // At most one load per worker per plan, even when its spare is larger.
                tasks.Add(new CourierTask
                {
                    Kind = CourierTaskKind.Pickup,
                    From = site.Id,
                    To = store.Id,
                    Amount = Math.Min(load, Total(spare[site.Id])),
                });
            }
            // Sorting only starts at store level 3.
            if (store.Level >= 3)
            {
                foreach (var item in chests
                    .SelectMany(c => c.Items.Where(i => i.Value > 0).Select(i => i.Key))
                    .Distinct().OrderBy(i => i, StringComparer.Ordinal))
                {
                    var from = SortFrom(chests, item);
                    // A sort needs two chests holding the item and one of them with room for the
                    // whole smaller stack.
                    if (from != null && SortInto(chests, item, from) != null)
                    {
                        tasks.Add(new CourierTask
                        {
                            Kind = CourierTaskKind.Sort,
                            From = store.Id,
                            To = store.Id,
                            Item = item,
                            Amount = Math.Min(load, from.Items[item]),
                        });
                    }
                }
            }
            return tasks;
        }

        /// <summary>
        /// While the storehouse closes, each item it still holds goes to a
        /// site that can take it: one that lacks it first, the town hall
        /// first among those, then the nearest; a site that takes the rest
        /// will do too.
        /// </summary>
        private static IEnumerable<CourierTask> Clear(List<CourierSite> all,
            CourierSite house, GroundPoint home, StoreFacts store, int load,
            Func<string, float> foodValue)
        {
            // Clearing plans one load per item; what remains waits for a later plan.
            foreach (var i in (store.Clearing ?? s_none).Where(i => i.Value > 0)
                .OrderBy(i => i.Key, StringComparer.Ordinal))
            {
                // food: a `*food` shortage wants it too
                var food = foodValue != null && foodValue(i.Key) > 0f;
                // A site short of the item, or short of `*food` when the item is food, wins over
                // one that only takes the rest. Builder huts accept only what they lack.
                var dest = all
                    .Where(s => !ReferenceEquals(s, house) && !s.IsStorehouse
                        && (s.CanTake == null || s.CanTake(i.Key))
                        && (Lacks(s, i.Key, food)
                            || (!s.IsBuilderHut && s.TakeRest)))
                    .OrderByDescending(s => Lacks(s, i.Key, food))
                    .ThenByDescending(s => s.IsTownHall)
                    .ThenBy(s => Distance(home, s.At))
                    .FirstOrDefault();
                if (dest != null)
                {
                    yield return new CourierTask
                    {
                        Kind = CourierTaskKind.Clear,
                        From = store.Id,
                        To = dest.Id,
                        Item = i.Key,
                        Amount = Math.Min(load, i.Value),
                    };
                }
            }
        }

        private static bool Lacks(CourierSite site, string item, bool food)
        {
            return (site.Short ?? new List<KeepEntry>())
                .Any(n => n != null && n.Amount > 0 && (n.Item == item || food && n.Item == "*food"));
        }

        /// <summary>
        /// The chests to put the item into, in order: those already holding
        /// it, fullest first, then the others. Chests without room for the
        /// item are left out.
        /// </summary>
        public static List<int> PutAwayOrder(IReadOnlyList<StoreChest> chests, string item)
        {
            var order = new List<int>();
            if (chests == null || string.IsNullOrEmpty(item))
            {
                return order;
            }
            // A missing chest map or a missing item counts as 0 held.
            int InChest(int i)
            {
                int n;
                return chests[i].Items != null && chests[i].Items.TryGetValue(item, out n) ? n : 0;
            }
            var open = Enumerable.Range(0, chests.Count)
                .Where(i => chests[i] != null && chests[i].Room(item) > 0)
                .ToList();
            // chests already holding the item first, fullest first, then the
            // rest
            order.AddRange(open.Where(i => InChest(i) > 0).OrderByDescending(InChest).ThenBy(i => i));
            // Chests that do not hold the item keep their index order.
            order.AddRange(open.Where(i => InChest(i) <= 0));
            return order;
        }

        /// <summary>The next chest to put a carried kind into, -1 when none;
        /// `done` chests never count.</summary>
        public static int NextPutAway(IReadOnlyList<StoreChest> chests,
            IEnumerable<string> kinds, Func<string, int> carried,
            ICollection<int> done, out string kind)
        {
            // Chests already tried are blanked out but keep their places, so the returned index
            // still points into the caller's list.
            var seen = Open(chests, done);
            foreach (var candidate in PutAwayKinds(seen, kinds, carried))
            {
                var order = PutAwayOrder(seen, candidate);
                if (order.Count > 0)
                {
                    kind = candidate;
                    return order[0];
                }
            }
            kind = null;
            return -1;
        }

        /// <summary>
        /// At chest `at`, puts down the first carried kind whose order names
        /// that chest first. True only when that put came back busy,
        /// `waitForLike` is set and the chest already holds the kind.
        /// </summary>
        public static bool PutAwayAt(int at, IEnumerable<string> kinds,
            Func<IReadOnlyList<StoreChest>> look, Func<int, string, PutOutcome> put,
            Func<string, int> carried, ICollection<int> done, bool waitForLike)
        {
            // The chests are looked at again for each kind, since an earlier put may have changed
            // them.
            foreach (var candidate in PutAwayKinds(Open(look(), done), kinds, carried))
            {
                if (carried(candidate) <= 0)
                {
                    continue;
                }
                var shown = look();
                var order = PutAwayOrder(Open(shown, done), candidate);
                // Only the kind whose best chest is this one is put here; the others wait for
                // their own chest.
                if (order.Count == 0 || order[0] != at)
                {
                    continue;
                }
                // Any result other than Busy moves on to the next carried kind.
                if (put(at, candidate) != PutOutcome.Busy)
                {
                    continue;
                }
                var stack = shown[at];
                int have;
                // Reads the chest as it stood before the put.
                return waitForLike && stack != null && stack.Items != null
                    && stack.Items.TryGetValue(candidate, out have) && have > 0;
            }
            return false;
        }

        /// <summary>
        /// The carried kinds, those a chest already holds and has room for
        /// first, then by name.
        /// </summary>
        private static List<string> PutAwayKinds(IReadOnlyList<StoreChest> chests,
            IEnumerable<string> kinds, Func<string, int> carried)
        {
            return kinds.Where(k => carried(k) > 0)
                .Distinct()
                .OrderByDescending(item => chests.Any(c => c != null && c.Items != null
                    && c.Items.TryGetValue(item, out var have) && have > 0 && c.Room(item) > 0))
                .ThenBy(k => k, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// `done`: chests already tried on this walk; they are left out as
        /// null so the indices stay.
        /// </summary>
        private static IReadOnlyList<StoreChest> Open(IReadOnlyList<StoreChest> chests,
            ICollection<int> done)
        {
            if (done == null || done.Count == 0)
            {
                return chests;
            }
            // Set to null rather than removed, so every index stays in its place.
            return chests.Select((c, i) => done.Contains(i) ? null : c).ToList();
        }

        public static StoreChest SortFrom(IReadOnlyList<StoreChest> chests, string item)
        {
            var holders = chests
                .Where(c => c != null && c.Items != null && c.Items.TryGetValue(item, out var n) && n > 0)
                .ToList();
            // With fewer than two holders there is nothing to merge. Otherwise the chest holding
            // the least is emptied.
            return holders.Count < 2 ? null : holders.OrderBy(c => c.Items[item]).First();
        }

        public static StoreChest SortInto(IReadOnlyList<StoreChest> chests, string item, StoreChest from)
        {
            return chests
                .Where(c => c != null && !ReferenceEquals(c, from) && c.Items != null
                    && c.Items.TryGetValue(item, out var n) && n > 0 && c.Room(item) >= from.Items[item])
                .OrderByDescending(c => c.Items[item])
                .FirstOrDefault();
        }
    }
}
