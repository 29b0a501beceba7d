// Stand-in for the game's ItemStand: a stand an item hangs on; the hash of the hung item's prefab name is kept in its ZDO (0: empty).
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_attachOther;
    public bool m_canBeRemoved = true;

    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The hash of the hung item's prefab name, 0 when empty.
    public int GetAttachedItem()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_item) : 0;
    }

    public bool HaveAttachment()
    {
        return GetAttachedItem() != 0;
    }

    // Takes the hung item down into the user's bag.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved || user == null) return false;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItem()) : null;
        if (prefab != null && !user.GetInventory().AddItem(prefab, 1)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, 0);
        return true;
    }

    // Hangs one of the item on an empty stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || HaveAttachment() || m_nview == null || !m_nview.IsValid() || item.m_dropPrefab == null) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name.GetStableHashCode());
        user.GetInventory().RemoveItem(item, 1);
        return true;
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
