// Stand-in for the game's ArmorStand: a stand with slots for pieces of gear; each slot's item name is kept in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ArmorStandSlot
    {
        public Transform m_switch;
        public ItemDrop.ItemData.ItemType m_slot;
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetAttachedItem(int index)
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(index + "_item", "") : "";
    }

    public int GetNrOfAttachedItems()
    {
        int count = 0;
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (GetAttachedItem(i) != "") count++;
        }
        return count;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    // Puts the item on the first free slot of its kind.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || m_nview == null || !m_nview.IsValid()) return false;
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (m_slots[i].m_slot != item.m_shared.m_itemType || GetAttachedItem(i) != "") continue;
            m_nview.GetZDO().Set(i + "_item", item.m_dropPrefab.name);
            user.GetInventory().RemoveItem(item, 1);
            return true;
        }
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
