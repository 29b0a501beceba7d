// Stand-in for the game's Inventory: a grid of width x height slots, one stack to a slot, that really adds, stacks, removes, counts and saves its items.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private string m_name = "";
    private Sprite m_bkg;
    private int m_width = 4;
    private int m_height = 4;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public Sprite GetBkg()
    {
        return m_bkg;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    // The items of that name (the shared name, "$item_wood") added to the list.
    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) items.Add(item);
        }
    }

    public void GetAllItems(ItemDrop.ItemData.ItemType type, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType == type) items.Add(item);
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public float SlotsUsedPercentage()
    {
        int slots = m_width * m_height;
        return slots > 0 ? (float)m_inventory.Count / slots * 100f : 0f;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return item != null && m_inventory.Contains(item);
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    // How many more of the item fit on the stacks already here.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    // Whether stack of the item (all of it when stack is below 0) fits on the stacks here and in the empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack < 0) stack = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * maxStack;
        return stack <= room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    // Adds the whole stack of the item (first onto stacks of the same item, then into empty slots), or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (maxStack > 1)
        {
            foreach (ItemDrop.ItemData have in m_inventory)
            {
                if (left <= 0) break;
                if (have == item || have.m_shared.m_name != item.m_shared.m_name || have.m_worldLevel != item.m_worldLevel || have.m_quality != item.m_quality) continue;
                int moved = Mathf.Min(maxStack - have.m_stack, left);
                if (moved <= 0) continue;
                have.m_stack += moved;
                left -= moved;
            }
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData put = first ? item : item.Clone();
            first = false;
            put.m_stack = Mathf.Min(left, maxStack);
            left -= put.m_stack;
            m_inventory.Add(put);
        }
        Changed();
        return true;
    }

    // Adds the item at a slot; the grid keeps no positions, so this adds it like any other.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null) return false;
        ItemDrop.ItemData put = item.Clone();
        put.m_stack = amount;
        return AddItem(put);
    }

    // Adds amount of the item the prefab drops (as many stacks as it takes); false when it didn't all fit.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount off the item's stack, and the item itself once none is left.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount >= item.m_stack)
        {
            m_inventory.Remove(item);
        }
        else
        {
            item.m_stack -= amount;
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    // Takes amount of the items of that name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // The worldLevelBased argument is ignored here, so stacks of any world level are taken,
        // unlike the game's Inventory, which uses it to filter by world level.
        var matching = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality)) matching.Add(item);
        }
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored here, so items of every world level count, unlike
    /// the game's Inventory, which uses it to filter by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored here too, unlike the game's Inventory.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return CountItems(name) > 0;
    }

    // The first item of that name: the shared name, or the prefab's name when isPrefabName.
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public ItemDrop.ItemData GetItem(int index)
    {
        return index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
        }
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    // Writes the items (prefab name, stack, durability, quality, variant, crafter, world level, custom data).
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Reads back what Save wrote; items whose prefab the ObjectDB doesn't know are left out.
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            int pairs = pkg.ReadInt();
            var customData = new Dictionary<string, string>();
            for (int j = 0; j < pairs; j++) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}
