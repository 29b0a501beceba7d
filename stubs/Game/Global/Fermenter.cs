// Stand-in for the game's Fermenter: a barrel that turns a mead base (its content kept in its ZDO) into mead over game time.
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetContent()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_content, "") : "";
    }

    private double StartTime()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("StartTime", 0L) / 1000.0 : 0.0;
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public bool IsDone()
    {
        return GetContent() != "" && Now() - StartTime() >= m_fermentationDuration;
    }

    private ItemConversion GetConversion(string prefabName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == prefabName) return conversion;
        }
        return null;
    }

    // Takes the mead out when it is done.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsDone()) return false;
        ItemConversion conversion = GetConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        if (conversion == null || conversion.m_to == null) return true;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++) ItemDrop.OnCreateNew(Instantiate(conversion.m_to.gameObject, at, Quaternion.identity));
        return true;
    }

    // Puts a mead base in an empty barrel.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_nview == null || !m_nview.IsValid() || GetContent() != "") return false;
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from == null || conversion.m_from.m_itemData.m_shared.m_name != item.m_shared.m_name) continue;
            // In this stub the base leaves the inventory and goes into the barrel's ZDO right
            // here, whoever uses the barrel, while the game's Fermenter sends the item to the
            // barrel's owner by a network call.
            user.GetInventory().RemoveItem(item, 1);
            m_nview.GetZDO().Set(ZDOVars.s_content, conversion.m_from.gameObject.name);
            m_nview.GetZDO().Set("StartTime", (long)(Now() * 1000.0));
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
