/*
 * Counts cooked food in a colony's stores. A kind is hot food only when it is in the cooked set,
 * and Count can also require the isFood check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Hot food: the cooked kinds, counted in a colony's stores when asked.
    public static class HotFood
    {
        public static bool Is(string item, ICollection<string> cooked)
        {
            return !string.IsNullOrEmpty(item) && cooked != null && cooked.Contains(item);
        }

        public static int Count(IEnumerable<KeyValuePair<string, int>> contents, ICollection<string> cooked, Func<string, bool> isFood)
        {
            // Counts only cooked kinds that are food, when that can be asked.
            return contents == null ? 0 : contents.Where(kv => kv.Value > 0 && Is(kv.Key, cooked) && (isFood == null || isFood(kv.Key))).Sum(kv => kv.Value);
        }

        // Whether a kind is cooked food the hall has some of to spare.
        public static Func<string, bool> FirstAt(ICollection<string> cooked, IReadOnlyDictionary<string, int> hallSpare)
        {
            // The returned test reads cooked and hallSpare when it is called, not when it is made.
            return item => Is(item, cooked) && hallSpare != null && hallSpare.TryGetValue(item, out var n) && n > 0;
        }
    }
}
