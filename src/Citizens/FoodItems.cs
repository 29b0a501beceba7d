/*
 * Decides which stored items a citizen counts as food and what each one is worth, by looking up
 * the item's prefab in ObjectDB and reading its shared data; In and Count apply that test to a
 * container's contents.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // What a citizen will count as food, and how much of it he eats a day.
    //
    // Pure where it can be: what a prefab asks for is Unity's, but the rule of what counts is
    // VikingColonies.Core's and is tested there. Only the few calls that need the live world stay
    // in this file.
    internal static class FoodItems
    {
        // A thing counts when it is a consumable, and neither a feast nor the mead hall's feast dish.
        public static float Value(string item)
        {
            var drop = Drop(item);
            var shared = drop != null ? drop.m_itemData.m_shared : null;
            // An item with no prefab, no ItemDrop, or that is not a consumable is worth 0, and In
            // drops anything worth 0.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return 0f;
            if (drop.GetComponent<Feast>() != null || MeadHallModule.IsFeast(item)) return 0f;
            // The worth is the sum of m_food and m_foodStamina: 20 and 10 give 30.
            return shared.m_food + shared.m_foodStamina;
        }

        public static string Name(string item)
        {
            var shared = Shared(item);
            // Without a prefab or a Localization instance, the raw item id is returned.
            return shared != null && Localization.instance != null
                ? Localization.instance.Localize(shared.m_name)
                : item;
        }

        public static IEnumerable<FoodStock> In(IReadOnlyDictionary<string, int> contents) =>
            contents.Select(c => new FoodStock(c.Key, c.Value, Value(c.Key))).Where(f => f.Value > 0f);

        /// <summary>
        /// Only food entries are counted: {A: 3, B: 2}, where B is worth 0, gives 3.
        /// </summary>
        public static int Count(IReadOnlyDictionary<string, int> contents) => In(contents).Sum(f => f.Count);

        private static ItemDrop.ItemData.SharedData Shared(string item)
        {
            var drop = Drop(item);
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        private static ItemDrop Drop(string item) =>
            ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) is UnityEngine.GameObject prefab
                ? prefab.GetComponent<ItemDrop>()
                : null;
    }
}
