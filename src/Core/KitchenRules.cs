/*
 * Static kitchen rules that work only on the recipes, station levels and item counts passed in by
 * name, and keep no state between calls apart from the Rare set. Most entry points drop null
 * recipes and resolve a dish through RecipeFor, which keeps recipes the stations can make and
 * prefers fire recipes; Dishes, Lacks, Step, RawNeeds, BetweenHeld and FeastSpared all build on
 * it. Step and Times choose the next cooking job and its run count from spare stock and carry
 * capacity, while Lacks follows ingredient chains to report what is absent. Reserve, Meals, MayUse
 * and SetAside guard a food reserve, and the Held methods total items that must not be spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class KitchenRules
    {
        /// <summary>
        /// Depth limit for Lacks: the dish's own ingredients (depth 0) and their ingredients (depth
        /// 1) may be expanded through recipes, but anything still short at depth 2 is reported as
        /// lacking without looking further.
        /// </summary>
        public const int LacksDepth = 2;

        /// <summary>
        /// Negative inputs count as zero, so one bad source cannot cancel out the others.
        /// </summary>
        public static int Count(int inChest, int onStations, int inHands) => Math.Max(0, inChest) + Math.Max(0, onStations) + Math.Max(0, inHands);

        /// <summary>
        /// A negative count is treated as zero. For example, amount 10 with count 7 gives 3, and
        /// count 12 gives 0.
        /// </summary>
        public static int Missing(int amount, int count) => Math.Max(0, amount - Math.Max(0, count));

        /// <summary>
        /// A target of zero or less counts as fully met (1). Otherwise count 3 of amount 10 gives
        /// 0.3, and the value can go above 1 when the target is exceeded.
        /// </summary>
        public static float Share(int count, int amount) => amount > 0 ? (float)Math.Max(0, count) / amount : 1f;

        /// <summary>
        /// Merges list targets and between-step needs into one ordinal total, so an item named in
        /// both is counted twice. A null argument adds nothing.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Held(KitchenList list, IReadOnlyDictionary<string, int> betweenNeeds)
        {
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            // Skips empty names and non-positive amounts, and adds repeated items together.
            void Add(string item, int n)
            {
                if (string.IsNullOrEmpty(item) || n <= 0) return;
                held[item] = (held.TryGetValue(item, out var h) ? h : 0) + n;
            }

            if (list != null)
            {
                foreach (var e in list.Entries) Add(e.Dish, e.Amount);
            }

            if (betweenNeeds != null)
            {
                foreach (var kv in betweenNeeds) Add(kv.Key, kv.Value);
            }

            return held;
        }

        /// <summary>
        /// Returns the list with the feast's intermediate ingredients added on top of existing
        /// targets. For example, a list holding 2 of X plus a feast needing 3 of X gives 5.
        /// </summary>
        public static KitchenList WithFeast(KitchenList list, KitchenRecipe feast, IEnumerable<KitchenRecipe> all,
            IReadOnlyDictionary<string, int> stationLevels)
        {
            // The result is decoded from the list's encoded form, so the amounts below are set on
            // the decoded list.
            var copy = KitchenList.Decode(list != null ? list.Encode() : "");
            if (feast == null) return copy;
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            foreach (var want in feast.Ingredients)
            {
                // Skips the feast product itself so a feast never asks for itself.
                if (want == null || want.Amount <= 0 || want.Item == feast.Product) continue;
                // Only ingredients that have a usable recipe here are added. Raw items that cannot
                // be cooked stay off the list.
                if (RecipeFor(want.Item, recipes, stationLevels) == null) continue;
                copy.SetAmount(want.Item, copy.Amount(want.Item) + want.Amount);
            }

            return copy;
        }

        /// <summary>
        /// Lists the ingredients that cannot be covered for `times` runs of r, either from
        /// `available` or by cooking them from what is available, following chains no deeper than
        /// LacksDepth. Each item appears at most once, in the order it is first found.
        /// </summary>
        public static List<string> Lacks(KitchenRecipe r, int times, IEnumerable<KitchenRecipe> all,
            IReadOnlyDictionary<string, int> stationLevels, IReadOnlyDictionary<string, int> available)
        {
            var lacks = new List<string>();
            if (r == null || times <= 0) return lacks;
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(x => x != null).ToList();
            // Stock shared across all branches: what one ingredient uses up is not counted again
            // for a later one.
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            void Need(string item, int n, int depth)
            {
                if (string.IsNullOrEmpty(item) || n <= 0) return;
                // Takes what it can from stock first. Only the remainder needs a recipe.
                int p = left.TryGetValue(item, out var l) ? l : 0;
                int use = Math.Min(p, n);
                left[item] = p - use;
                int need = n - use;
                if (need <= 0) return;
                var made = depth < LacksDepth ? RecipeFor(item, recipes, stationLevels) : null;
                // A recipe that yields r's own product is treated as unavailable, which stops r
                // from being used to make itself.
                if (made == null || made.Product == r.Product)
                {
                    if (!lacks.Contains(item)) lacks.Add(item);
                    return;
                }

                // Rounds runs up. For example, need 5 with Makes 2 gives 3 runs, and a Makes of 0
                // or less counts as 1.
                int runs = (need + Math.Max(1, made.Makes) - 1) / Math.Max(1, made.Makes);
                foreach (var ing in made.Ingredients)
                {
                    if (ing != null && ing.Amount > 0) Need(ing.Item, runs * ing.Amount, depth + 1);
                }
            }

            if (available != null)
            {
                foreach (var kv in available) left[kv.Key] = Math.Max(0, kv.Value);
            }

            foreach (var w in r.Ingredients)
            {
                if (w != null && w.Amount > 0) Need(w.Item, times * w.Amount, 0);
            }

            return lacks;
        }

        /// <summary>
        /// Subtracts only the chest stock above what is set aside for the feast. For example, count
        /// 10, inChest 6 and forFeast 4 give 10 − 2 = 8.
        /// </summary>
        public static int FeastDishCount(int count, int inChest, int forFeast) => Math.Max(0, count - Math.Max(0, inChest - Math.Max(0, forFeast)));

        public static int FeastFood(KitchenRecipe feast, IReadOnlyDictionary<string, int> held, Func<string, bool> isEdible, ICollection<string> cookableRaw) => ListFood(feast, 1, held, isEdible, cookableRaw);

        /// <summary>
        /// Counts the food ingredients r would consume for `times` runs, less what `held` already
        /// covers. Duplicate entries for one item are grouped, so entries of 2 and 1 with times 2
        /// and 4 held give 6 − 4 = 2. Each item's result is floored at zero.
        /// </summary>
        public static int ListFood(KitchenRecipe r, int times, IReadOnlyDictionary<string, int> held, Func<string, bool> isEdible, ICollection<string> cookableRaw)
        {
            if (r == null || times <= 0) return 0;
            return (r.Ingredients ?? new List<Ingredient>()).Where(i => i != null && i.Amount > 0 && IsMeal(i.Item, isEdible, cookableRaw)).GroupBy(i => i.Item, StringComparer.Ordinal).Sum(g => Math.Max(0, g.Sum(i => i.Amount) * times - SpareOf(held, g.Key)));
        }

        /// <summary>
        /// Totals the intermediate dishes to keep back for list entries that still fall short of
        /// the chest count and are not blocked. Only ingredients with their own usable recipe are
        /// counted, at full run amounts.
        /// </summary>
        public static Dictionary<string, int> BetweenHeld(KitchenList list, IReadOnlyDictionary<string, int> inChest,
            IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels, IReadOnlyDictionary<string, int> available)
        {
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            if (list == null) return held;
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            foreach (var e in list.Entries)
            {
                var r = RecipeFor(e.Dish, recipes, stationLevels);
                if (r == null) continue;
                int missing = Missing(e.Amount, SpareOf(inChest, e.Dish));
                int per = Math.Max(1, r.Makes);
                int times = (missing + per - 1) / per;
                if (times <= 0) continue;
                // Uses an unlimited carry capacity so only a real shortage, reported in Needs,
                // blocks the entry. Blocked entries reserve nothing.
                if (Step(e.Dish, missing, recipes, stationLevels, available, int.MaxValue).Needs.Length > 0) continue;
                foreach (var ing in r.Ingredients)
                {
                    if (ing == null || ing.Amount <= 0) continue;
                    if (RecipeFor(ing.Item, recipes, stationLevels) == null) continue;
                    held[ing.Item] = (held.TryGetValue(ing.Item, out var h) ? h : 0) + times * ing.Amount;
                }
            }

            return held;
        }

        /// <summary>
        /// Picks fire recipes whose first ingredient is not the product of any recipe, meaning it
        /// is cooked straight from a raw item, and that the stations can make.
        /// </summary>
        public static ICollection<string> BreakfastDishes(IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels)
        {
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            // Every product name, used to tell raw inputs from items that are themselves cooked.
            var cooked = new HashSet<string>(recipes.Select(r => r.Product ?? ""), StringComparer.Ordinal);
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in recipes)
            {
                if (!r.OnFire || string.IsNullOrEmpty(r.Product) || r.Ingredients.Count == 0 || r.Ingredients[0] == null) continue;
                string raw = r.Ingredients[0].Item ?? "";
                if (cooked.Contains(raw)) continue;
                if (!CanMakeHere(r, stationLevels)) continue;
                result.Add(r.Product);
            }

            return result;
        }

        /// <summary>
        /// Releases held breakfast dishes so that settlers have the hot food target available. Free
        /// hot food already in the chest counts first, then held breakfast dishes are released in
        /// ordinal name order until the target is met.
        /// </summary>
        public static IReadOnlyDictionary<string, int> HeldAfterBreakfast(
            IReadOnlyDictionary<string, int> held,
            IReadOnlyDictionary<string, int> inChest,
            ICollection<string> breakfastDishes,
            ICollection<string> hot,
            Func<string, bool> isFood,
            int settlers)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (held == null) return result;
            foreach (var kv in held) result[kv.Key] = kv.Value;
            // Without chest, breakfast or hot-food data, the held amounts are returned unchanged.
            if (inChest == null || breakfastDishes == null || hot == null) return result;

            int left = CookRules.HotTarget(settlers);
            bool ok(string item) => HotFood.Is(item, hot) && (isFood == null || isFood(item));
            int kept(string item) => held.TryGetValue(item, out var c) ? Math.Max(0, c) : 0;
            // Only the part of each chest stack above its held amount counts as free. For example,
            // with a target of 5, a hot item with 3 in the chest and 1 held leaves 3 still to
            // cover.
            foreach (var kv in inChest) if (kv.Value > 0 && ok(kv.Key)) left -= Math.Max(0, kv.Value - kept(kv.Key));

            foreach (var item in inChest.Keys.Where(i => ok(i) && breakfastDishes.Contains(i) && kept(i) > 0).OrderBy(i => i, StringComparer.Ordinal).ToList())
            {
                if (left <= 0) break;
                // The kept amount becomes the chest stock that is also held, minus what is
                // released. For example, with 3 left to cover, a dish with 4 in the chest and 6
                // held ends at 1 and covers the rest.
                int usable = Math.Min(kept(item), Math.Max(0, inChest[item]));
                int taken = Math.Min(usable, left);
                if (taken <= 0) continue;
                result[item] = usable - taken;
                left -= taken;
            }

            return result;
        }

        /// <summary>
        /// A missing station name or level fails. The station level must be positive and at least
        /// the recipe level, and a recipe level below 1 is treated as 1.
        /// </summary>
        public static bool CanMakeHere(KitchenRecipe r, IReadOnlyDictionary<string, int> stationLevels)
        {
            return r != null && stationLevels != null && !string.IsNullOrEmpty(r.Station) &&
                   stationLevels.TryGetValue(r.Station, out var lvl) && lvl > 0 && lvl >= Math.Max(1, r.Level);
        }

        /// <summary>
        /// A fire recipe cooks its first ingredient. If other recipes produce that ingredient, at
        /// least one of them must also be makeable here, or the fire recipe is not used.
        /// </summary>
        private static bool Usable(KitchenRecipe r, IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels)
        {
            if (!CanMakeHere(r, stationLevels)) return false;
            if (!r.OnFire || r.Ingredients.Count == 0) return true;
            string raw = r.Ingredients[0].Item;
            var twins = all.Where(o => o != null && o != r && o.Product == raw).ToList();
            return twins.Count == 0 || twins.Any(o => CanMakeHere(o, stationLevels));
        }

        /// <summary>
        /// Distinct food products with a usable recipe, sorted by ordinal name. A null isFood
        /// accepts every product.
        /// </summary>
        public static List<string> Dishes(IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels, Func<string, bool> isFood)
        {
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            return recipes.Where(r => !string.IsNullOrEmpty(r.Product) && (isFood == null || isFood(r.Product)) && Usable(r, recipes, stationLevels))
                .Select(r => r.Product).Distinct(StringComparer.Ordinal).OrderBy(d => d, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Among usable recipes for the dish, the first fire recipe in input order wins; otherwise
        /// the first usable one is returned. The result is null when none can be made here.
        /// </summary>
        public static KitchenRecipe RecipeFor(string dish, IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels)
        {
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            var usable = recipes.Where(r => r.Product == dish && Usable(r, recipes, stationLevels)).ToList();
            return usable.FirstOrDefault(r => r.OnFire) ?? usable.FirstOrDefault();
        }

        private static bool IsMeal(string item, Func<string, bool> isEdible, ICollection<string> cookableRaw)
        {
            return (isEdible != null && isEdible(item)) || (cookableRaw != null && cookableRaw.Contains(item));
        }

        /// <summary>
        /// Adds up the positive counts of items that are edible or cookable raw.
        /// </summary>
        public static int Meals(IReadOnlyDictionary<string, int> spare, Func<string, bool> isEdible, ICollection<string> cookableRaw)
        {
            return spare == null ? 0 : spare.Where(kv => kv.Value > 0 && IsMeal(kv.Key, isEdible, cookableRaw)).Sum(kv => kv.Value);
        }

        /// <summary>
        /// For example, 4 settlers and 3 days give a reserve of 12. Negative inputs count as zero.
        /// </summary>
        public static int Reserve(int settlers, int days) => Math.Max(0, settlers) * Math.Max(0, days);

        /// <summary>
        /// When settlers do not eat, no reserve is kept whatever the setting.
        /// </summary>
        public static int ReserveDays(int setting, bool settlersEat) => settlersEat ? Math.Max(0, setting) : 0;

        /// <summary>
        /// Unlike ListFood, this ignores held stock and gives the gross food amount of `times`
        /// runs.
        /// </summary>
        public static int FoodIn(KitchenRecipe r, int times, Func<string, bool> isEdible, ICollection<string> cookableRaw)
        {
            if (r == null || times <= 0) return 0;
            return (r.Ingredients ?? new List<Ingredient>()).Where(i => i != null && IsMeal(i.Item, isEdible, cookableRaw)).Sum(i => Math.Max(0, i.Amount)) * times;
        }

        /// <summary>
        /// Taking no food is always allowed. Otherwise, for example, 20 meals minus 6 taken leaves
        /// 14, which must be at least the reserve.
        /// </summary>
        public static bool MayUse(int meals, int foodTaken, int reserve) => foodTaken <= 0 || meals - foodTaken >= reserve;

        /// <summary>
        /// Gives raw needs their share of the allowance in input order until it runs out. With an
        /// allowance of 5 and needs (A,3),(B,4), A keeps 3 and B keeps 2. Repeated names add
        /// together.
        /// </summary>
        public static Dictionary<string, int> SetAside(IEnumerable<KeyValuePair<string, int>> listNeedsRaw, int allowance)
        {
            var keep = new Dictionary<string, int>(StringComparer.Ordinal);
            int left = Math.Max(0, allowance);
            foreach (var b in listNeedsRaw ?? Enumerable.Empty<KeyValuePair<string, int>>())
            {
                if (left <= 0) break;
                int atHand = Math.Min(left, b.Value);
                if (string.IsNullOrEmpty(b.Key) || atHand <= 0) continue;
                keep[b.Key] = (keep.TryGetValue(b.Key, out var k) ? k : 0) + atHand;
                left -= atHand;
            }

            return keep;
        }

        /// <summary>
        /// Maps each unmet list entry to the raw items its ingredients come from, taken either
        /// directly or through a fire recipe's first ingredient. The amount is runs times the
        /// ingredient amount, one raw per ingredient, and the same raw item can appear more than
        /// once.
        /// </summary>
        public static List<KeyValuePair<string, int>> RawNeeds(KitchenList list, Func<string, int> count, IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels, ICollection<string> cookableRaw)
        {
            var raw = new List<KeyValuePair<string, int>>();
            if (list == null || cookableRaw == null) return raw;
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            foreach (var e in list.Entries)
            {
                var r = RecipeFor(e.Dish, recipes, stationLevels);
                int missing = Missing(e.Amount, count != null ? count(e.Dish) : 0);
                if (r == null || missing <= 0) continue;
                int runs = (missing + Math.Max(1, r.Makes) - 1) / Math.Max(1, r.Makes);
                foreach (var ing in r.Ingredients)
                {
                    if (ing == null || ing.Amount <= 0) continue;
                    string from = ing.Item;
                    if (!cookableRaw.Contains(from))
                    {
                        var made = RecipeFor(ing.Item, recipes, stationLevels);
                        // Only fire recipes trace back to a raw input. Other recipes contribute
                        // nothing here.
                        from = made != null && made.OnFire && made.Ingredients.Count > 0 ? made.Ingredients[0].Item : null;
                    }

                    if (from == null || !cookableRaw.Contains(from)) continue;
                    raw.Add(new KeyValuePair<string, int>(from, runs * ing.Amount));
                }
            }

            return raw;
        }

        /// <summary>
        /// Chest stock above the list target, capped by spare plus the held excess over the target.
        /// For example, inChest 10, spare 2, listAmount 6 and held 8 give min(4, 4) = 4.
        /// </summary>
        public static int ForTheList(int inChest, int spare, int listAmount, int held)
        {
            return Math.Max(0, Math.Min(inChest - Math.Max(0, listAmount), Math.Max(0, spare) + Math.Max(0, held - Math.Max(0, listAmount))));
        }

        /// <summary>
        /// Null-safe lookup that floors negative counts at zero.
        /// </summary>
        private static int SpareOf(IReadOnlyDictionary<string, int> spare, string item)
        {
            return spare != null && item != null && spare.TryGetValue(item, out int n) ? Math.Max(0, n) : 0;
        }

        /// <summary>
        /// Number of runs to cook now. It is the runs needed to cover `missing` with `makes` per
        /// run, capped by carry capacity and by how many full runs each ingredient's spare stock
        /// allows.
        /// </summary>
        public static int Times(int missing, int makes, int carryCapacity, KitchenRecipe r, IReadOnlyDictionary<string, int> spare)
        {
            if (r == null || missing <= 0) return 0;
            int per = Math.Max(1, makes);
            int times = (missing + per - 1) / per;
            // One run may carry no more than the settler's capacity.
            int perRun = Math.Max(per, (r.Ingredients ?? new List<Ingredient>()).Where(i => i != null).Sum(i => Math.Max(0, i.Amount)));
            times = Math.Min(times, Math.Max(1, Math.Max(0, carryCapacity) / Math.Max(1, perRun)));
            foreach (var want in r.Ingredients ?? new List<Ingredient>())
            {
                if (want == null || want.Amount <= 0) continue;
                times = Math.Min(times, SpareOf(spare, want.Item) / want.Amount);
            }

            return Math.Max(0, times);
        }

        /// <summary>
        /// Caps runs so that their output fits the room. For example, times 5, makes 3 and room 10
        /// give 3.
        /// </summary>
        public static int WithRoom(int times, int makes, int room) => Math.Max(0, Math.Min(times, Math.Max(0, room) / Math.Max(1, makes)));

        /// <summary>
        /// The makeable row furthest from its target by share, with ties broken by ordinal dish
        /// name. Returns null when every row is met or unmakeable.
        /// </summary>
        public static string NextDish(IEnumerable<KitchenRow> rows)
        {
            return (rows ?? Enumerable.Empty<KitchenRow>())
                .Where(r => r != null && r.Makeable && Missing(r.Amount, r.Count) > 0)
                .OrderBy(r => Share(r.Count, r.Amount)).ThenBy(r => r.Dish, StringComparer.Ordinal)
                .Select(r => r.Dish).FirstOrDefault();
        }

        /// <summary>
        /// Ingredients whose spare stock does not cover a single run.
        /// </summary>
        private static List<Ingredient> Lacking(KitchenRecipe r, IReadOnlyDictionary<string, int> spare)
        {
            return r.Ingredients.Where(i => i != null && i.Amount > 0 && SpareOf(spare, i.Item) < i.Amount).ToList();
        }

        /// <summary>
        /// Chooses one cooking step toward `missing` of the dish. It cooks the dish itself if every
        /// ingredient is spare. Otherwise it cooks the recipe of the first lacking ingredient,
        /// looking only one level down. It reports in Needs an item with no recipe, or an item that
        /// recipe itself lacks. An empty step means nothing can be done now.
        /// </summary>
        public static KitchenStep Step(string dish, int missing, IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels,
            IReadOnlyDictionary<string, int> spare, int carryCapacity)
        {
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            var step = new KitchenStep();
            var r = RecipeFor(dish, recipes, stationLevels);
            if (r == null || missing <= 0) return step;
            var lacking = Lacking(r, spare);
            if (lacking.Count == 0)
            {
                int now = Times(missing, r.Makes, carryCapacity, r, spare);
                if (now > 0)
                {
                    step.Recipe = r;
                    step.Times = now;
                }

                return step;
            }

            int runs = (missing + Math.Max(1, r.Makes) - 1) / Math.Max(1, r.Makes);
            KitchenStep work = null;
            // The loop checks every lacking ingredient, not just the first, so any blocked
            // ingredient reports Needs even after earlier ones found work.
            foreach (var want in lacking)
            {
                var sub = RecipeFor(want.Item, recipes, stationLevels);
                var subLacking = sub == null ? null : Lacking(sub, spare);
                if (sub == null || subLacking.Count > 0)
                {
                    step.Needs = sub == null ? want.Item : subLacking[0].Item;
                    return step;
                }

                // Cooks only the shortfall for all runs of the dish. For example, 2 runs needing 3
                // each with 1 spare ask for 5.
                int times = Times(runs * want.Amount - SpareOf(spare, want.Item), sub.Makes, carryCapacity, sub, spare);
                if (times <= 0) return step;
                if (work == null) work = new KitchenStep { Recipe = sub, Times = times };
            }

            return work ?? step;
        }

        /// <summary>
        /// Feast dishes that can be made once from stock without cutting into the food reserve and
        /// that leave at least one of each rare ingredient spare. They are ordered by highest
        /// recipe level, then most food used, then ordinal name.
        /// </summary>
        public static List<KitchenRecipe> FeastSpared(IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels,
            IReadOnlyDictionary<string, int> have, int meals, int reserve, Func<string, bool> isEdible, ICollection<string> cookableRaw, Func<string, bool> isFeast)
        {
            var recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            var none = new Dictionary<string, int>(StringComparer.Ordinal);
            var stock = have ?? (IReadOnlyDictionary<string, int>)none;
            IEnumerable<string> candidates = recipes.Select(r => r.Product).Where(p => !string.IsNullOrEmpty(p) && isFeast != null && isFeast(p)).Distinct(StringComparer.Ordinal);
            // Food cost is checked against an empty held map, so the full food in one run must fit
            // above the reserve.
            bool Affordable(KitchenRecipe r) => r != null && Lacks(r, 1, recipes, stationLevels, stock).Count == 0 && MayUse(meals, FeastFood(r, none, isEdible, cookableRaw), reserve)
                && ((r.Ingredients ?? new List<Ingredient>()).All(i => i == null || !Rare.Contains(i.Item ?? "") || SpareOf(stock, i.Item) >= i.Amount + 1));

            return candidates.Select(p => RecipeFor(p, recipes, stationLevels)).Where(Affordable)
                .OrderByDescending(r => r.Level).ThenByDescending(r => FoodIn(r, 1, isEdible, cookableRaw)).ThenBy(r => r.Product, StringComparer.Ordinal).ToList();
        }

        public static string RareIn(KitchenRecipe r)
        {
            // Returns the first rare ingredient's name, or an empty string when r is null or has
            // none.
            return (r == null ? null : (r.Ingredients ?? new List<Ingredient>()).Where(i => i != null && Rare.Contains(i.Item ?? "")).Select(i => i.Item).FirstOrDefault()) ?? "";
        }

        /// <summary>
        /// Fixed priority: breakfast first, then a requested feast, then list work.
        /// </summary>
        public static CookWork Next(bool breakfastShort, bool canRoast, bool feastAsked, bool canFeast, bool listWork)
        {
            if (breakfastShort && canRoast) return CookWork.Breakfast;
            if (feastAsked && canFeast) return CookWork.Feast;
            return listWork ? CookWork.List : CookWork.None;
        }

        /// <summary>
        /// Ingredients that a feast may use only while one or more spares remain, and that RareIn
        /// reports.
        /// </summary>
        public static readonly ICollection<string> Rare = new HashSet<string>(StringComparer.Ordinal)
        {
            "Thistle", "Entrails", "Bloodbag", "Ooze", "GreydwarfEye", "FreezeGland", "RoyalJelly",
            "MushroomMagecap", "MushroomJotunPuffs", "Sap", "BugMeat", "Fiddleheadfern", "MushroomSmokePuff", "Vineberry", "AsksvinMeat", "VoltureMeat", "VoltureEgg", "Fish9", "MooseMeat", "Poteitr",
            "SpiceForests", "SpiceOceans", "SpiceMountains", "SpicePlains", "SpiceMistlands", "SpiceAshlands", "SpiceDeepNorth"
        };
    }
}
