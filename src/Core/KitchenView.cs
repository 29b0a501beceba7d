/*
 * Works out what the kitchen screen shows, from recipe facts and counts passed in by the caller.
 * Rows decides which dishes get a row and in what order, and Step moves an amount by one click.
 * Note walks one dish through KitchenRules checks in a fixed order and picks the first reason that
 * applies. MoreLater tries the next levels of a station to find the nearest one that opens more
 * dishes, and FeastNote runs the same kind of checks for a feast.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What the kitchen screen shows: the dishes in its rows, the step of its amounts,
    /// and the note beside each dish.
    /// </summary>
    public static class KitchenView
    {
        /// <summary>The amount after one click: by five, or by a whole stack, kept within 0 to 999.</summary>
        public static int Step(int amount, bool up, bool wholeStack, int stackSize)
        {
            // A whole-stack step uses the stack size, with at least 1. 998 up by 5 gives 999, and
            // 3 down by 5 gives 0.
            int by = wholeStack ? Math.Max(1, stackSize) : 5;
            return Math.Max(0, Math.Min(999, up ? amount + by : amount - by));
        }

        /// <summary>
        /// The dishes to show: every dish offered, and every one the list still asks for,
        /// each once, sorted by shown name and then by id.
        /// </summary>
        public static List<string> Rows(IEnumerable<string> dishes, KitchenList list, Func<string, string> name)
        {
            var rows = new List<string>();
            // Ids are compared ordinally, so dish ids that differ only in case are kept as
            // separate rows. Listed entries are added only when their amount is above zero and the
            // dish is not already shown.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string dish in dishes ?? Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(dish) && seen.Add(dish))
                    rows.Add(dish);
            if (list != null)
                foreach (KitchenEntry entry in list.Entries)
                    if (entry.Amount > 0 && seen.Add(entry.Dish))
                        rows.Add(entry.Dish);
            // With no naming function the id is its own name, and a dish whose name comes back
            // null sorts by its id. Names are compared without case, and equal names fall back to
            // the exact order of the ids.
            Func<string, string> by = name ?? (d => d);
            return rows.OrderBy(d => by(d) ?? d, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(d => d, StringComparer.Ordinal)
                       .ToList();
        }

        /// <summary>The note beside one dish.</summary>
        public static DishNote Note(string dish, int amount, int count, IEnumerable<KitchenRecipe> all,
            IReadOnlyDictionary<string, int> stationLevels, IReadOnlyDictionary<string, int> spare, int carryCapacity,
            int meals, int reserve, Func<string, bool> isEdible, ICollection<string> cookableRaw,
            ICollection<string> stationsWaiting, Func<string, int> roomFor = null,
            IReadOnlyDictionary<string, int> held = null)
        {
            // Null recipes are dropped once here, so every KitchenRules call below sees the same
            // list.
            List<KitchenRecipe> recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            KitchenRecipe recipe = KitchenRules.RecipeFor(dish, recipes, stationLevels);
            // The checks run in order: no recipe at the current station levels; then, only while
            // the amount is short of what is wanted, a missing ingredient, too little food, no
            // room in the hall, and a station that waits. A dish that is not short, or that passes
            // every check, ends on its ingredients or on the rare item it uses.
            if (recipe == null) return new DishNote { Kind = DishNoteKind.CantMake };
            int missing = KitchenRules.Missing(amount, count);
            if (missing > 0)
            {
                KitchenStep step = KitchenRules.Step(dish, missing, recipes, stationLevels, spare, carryCapacity);
                if (step.Recipe == null && step.Needs.Length > 0)
                    return new DishNote { Kind = DishNoteKind.Needs, Item = step.Needs, Recipe = recipe };
                if (step.Recipe != null)
                {
                    // MayUse weighs the food the next step would use against meals and reserve.
                    // roomFor is asked only when it is given, so without it the hall is never
                    // reported full.
                    int food = KitchenRules.ListFood(step.Recipe, step.Times, held, isEdible, cookableRaw);
                    if (!KitchenRules.MayUse(meals, food, reserve))
                        return new DishNote { Kind = DishNoteKind.FoodLow, Recipe = recipe };
                    if (roomFor != null && KitchenRules.WithRoom(step.Times, step.Recipe.Makes, roomFor(step.Recipe.Product)) <= 0)
                        return new DishNote { Kind = DishNoteKind.HallFull, Recipe = recipe };
                    if (stationsWaiting != null && stationsWaiting.Contains(step.Recipe.Station))
                        return new DishNote { Kind = DishNoteKind.StationWaits, Item = step.Recipe.Station, Recipe = recipe };
                }
            }
            // A recipe with no rare ingredient gets the plain ingredients note; one with a rare
            // ingredient names it.
            string rare = KitchenRules.RareIn(recipe);
            if (rare.Length <= 0)
                return new DishNote { Kind = DishNoteKind.Ingredients, Recipe = recipe };
            return new DishNote { Kind = DishNoteKind.Uses, Item = rare, Recipe = recipe };
        }

        /// <summary>
        /// How many more dishes the next useful level of a station would open, and at which
        /// level; 0 when no higher level opens any.
        /// </summary>
        public static int MoreLater(IEnumerable<KitchenRecipe> all, IReadOnlyDictionary<string, int> stationLevels,
            string station, Func<string, bool> isFood, out int atLevel)
        {
            // atLevel stays 0 whenever the result is 0. That includes a station the levels do not
            // list, or one at level 0 or lower.
            atLevel = 0;
            int level;
            if (stationLevels == null || !stationLevels.TryGetValue(station ?? "", out level) || level <= 0)
                return 0;
            List<KitchenRecipe> recipes = (all ?? Enumerable.Empty<KitchenRecipe>()).Where(r => r != null).ToList();
            int top = recipes.Where(r => r.Station == station).Select(r => r.Level).DefaultIfEmpty(0).Max();
            int now = KitchenRules.Dishes(recipes, stationLevels, isFood).Count;
            // Each level above the current one, up to the highest level any recipe of this station
            // asks for, is tried on a copy of the levels, so stationLevels itself is never
            // changed. The first level that adds dishes is returned. At level 2, with 3 more
            // dishes opening only at level 4, the answer is 3 at level 4.
            for (int next = level + 1; next <= top; next++)
            {
                var levels = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, int> pair in stationLevels)
                    levels[pair.Key] = pair.Value;
                levels[station] = next;
                int more = KitchenRules.Dishes(recipes, levels, isFood).Count - now;
                if (more > 0)
                {
                    atLevel = next;
                    return more;
                }
            }
            return 0;
        }

        /// <summary>True for spice items.</summary>
        public static bool IsSpice(string item)
        {
            // The prefix test uses exact case, so spiceX does not count.
            return item != null && item.StartsWith("Spice", StringComparison.Ordinal);
        }

        /// <summary>The note beside a feast, with what it still lacks.</summary>
        public static FeastNoteKind FeastNote(KitchenRecipe feast, string asked, IReadOnlyDictionary<string, int> have,
            IReadOnlyDictionary<string, int> held, IEnumerable<KitchenRecipe> all,
            IReadOnlyDictionary<string, int> stationLevels, int meals, int reserve, Func<string, bool> isEdible,
            ICollection<string> cookableRaw, out IReadOnlyList<string> needs)
        {
            // needs is always set, to an empty array unless ingredients are lacking. A null feast
            // counts as makeable.
            needs = new string[0];
            if (feast == null) return FeastNoteKind.CanMake;
            List<string> lacks = KitchenRules.Lacks(feast, 1, all, stationLevels, have);
            if (lacks.Count > 0)
            {
                needs = lacks;
                return FeastNoteKind.Needs;
            }
            // A feast already asked for is reported as asked before food is checked, but only
            // after every ingredient is there.
            if (!string.IsNullOrEmpty(asked) && asked == feast.Product) return FeastNoteKind.Asked;
            if (!KitchenRules.MayUse(meals, KitchenRules.FeastFood(feast, held, isEdible, cookableRaw), reserve))
                return FeastNoteKind.FoodLow;
            return FeastNoteKind.CanMake;
        }
    }
}
