using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Buildings;

/// <summary>
/// The Town Hall's chest as the treasury reads it. Counting is by shared item name, the
/// same way the game's own recipes count, so altered drops with one name still pay.
/// </summary>
internal sealed class InventoryStore : IItemStore
{
    private readonly Inventory _inventory;
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

    public InventoryStore(Inventory inventory)
    {
        _inventory = inventory;
    }

    /// <summary>
    /// False for an item name the item database does not know.
    /// </summary>
    public bool Accepts(string item) => Prefab(item) != null;

    public bool CanAdd(string item, int amount) => _inventory.CanAddItem(Prefab(item), amount);

    public void Add(string item, int amount) => _inventory.AddItem(Prefab(item), amount);

    public int Count(string item)
    {
        // Throws for an unknown item name or a prefab without an ItemDrop; callers check Accepts
        // first.
        var wanted = Prefab(item).GetComponent<ItemDrop>().m_itemData;
        return _inventory.GetAllItems()
            .Where(i => i.m_shared.m_name == wanted.m_shared.m_name)
            .Sum(i => i.m_stack);
    }

    private GameObject Prefab(string item)
    {
        // Misses are cached too, so an unknown name is looked up only once per store.
        if (!_prefabs.TryGetValue(item, out var prefab))
        {
            prefab = ObjectDB.instance.GetItemPrefab(item);
            _prefabs[item] = prefab;
        }
        return prefab;
    }
}
