using System.Collections.Generic;
using System.Linq;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Food read off the game's own item data - the same two numbers the game adds to a
    /// player's health and stamina when eating.
    /// </summary>
    internal static class FoodItems
    {
        /// <summary>
        /// Health + stamina a consumable gives its eater (m_food + m_foodStamina); zero for
        /// anything else.
        /// </summary>
        public static float Value(string item)
        {
            var shared = Shared(item);
            // Anything that is not a Consumable, or not found, is worth zero, so In drops it.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) { return 0f; }
            return shared.m_food + shared.m_foodStamina;
        }

        public static string Name(string item)
        {
            var shared = Shared(item);
            // An unknown item, or no localisation yet, gives back the raw item name.
            if (shared == null || Localization.instance == null) { return item; }
            return Localization.instance.Localize(shared.m_name);
        }

        /// <summary>The foods in a contents map, each with its count and value.</summary>
        public static IEnumerable<FoodStock> In(IReadOnlyDictionary<string, int> contents)
        {
            // Only entries with a positive food value are kept, so a non-food item never counts as
            // food.
            return contents.Select(c => new FoodStock(c.Key, c.Value, Value(c.Key))).Where(f => f.Value > 0f);
        }

        /// <summary>Servings on a contents map (an item counted once per unit held).</summary>
        public static int Count(IReadOnlyDictionary<string, int> contents)
        {
            // A count is units held: three of one food and two of another give five.
            return In(contents).Sum(f => f.Count);
        }

        private static ItemDrop.ItemData.SharedData Shared(string item)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            return prefab == null ? null : prefab.m_itemData.m_shared;
        }
    }
}
