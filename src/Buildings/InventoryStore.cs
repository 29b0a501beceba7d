/*
 * Adapts a game Inventory to IItemStore, resolving item names to prefabs through ObjectDB and
 * caching each lookup. Accepts tells whether a name resolves; CanAdd, Add and Count expect that it
 * does.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// A Valheim <see cref="Inventory"/> as an item store, with items looked
    /// up by their prefab names.
    /// </summary>
    internal sealed class InventoryStore : IItemStore
    {
        private readonly Inventory _inventory;
        /// <summary>
        /// Misses are cached as null too, so an unknown name goes to ObjectDB only once per store.
        /// </summary>
        private readonly Dictionary<string, GameObject?> _prefabs = new();

        public InventoryStore(Inventory inventory)
        {
            _inventory = inventory;
        }

        public bool Accepts(string item)
        {
            return Prefab(item) != null;
        }

        public bool CanAdd(string item, int amount)
        {
            // The null-forgiving prefab expects the caller to have checked Accepts first.
            return _inventory.CanAddItem(Prefab(item)!, amount);
        }

        public void Add(string item, int amount)
        {
            _inventory.AddItem(Prefab(item)!, amount);
        }

        public int Count(string item)
        {
            // Items are counted by their shared display name, so every stack with that name is
            // summed. For example, stacks of 20 and 5 give 25.
            var name = Prefab(item)!.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            return _inventory.GetAllItems()
                .Where(i => i.m_shared.m_name == name)
                .Sum(i => i.m_stack);
        }

        /// <summary>
        /// An item's prefab, or <c>null</c> for one the game does not have;
        /// the lookup is cached either way.
        /// </summary>
        private GameObject? Prefab(string item)
        {
            if (!_prefabs.TryGetValue(item, out var prefab))
            {
                prefab = ObjectDB.instance.GetItemPrefab(item);
                _prefabs[item] = prefab;
            }
            return prefab;
        }
    }
}
