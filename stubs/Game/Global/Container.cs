// Stand-in for the game's Container: a chest holding an inventory that it saves into and loads from its ZDO (as bytes), and drops when it breaks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();

    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private byte[] m_lastLoaded;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += DropAllItems;
    }

    // A chest that breaks or is taken down drops what it holds by where it stood.
    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    // Keeps the ZDO's copy of the items up to date with the inventory.
    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] items = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (items != m_lastLoaded) Load();
        // One that goes once emptied goes when nobody has it open and nothing is left in it.
        if (m_autoDestroyEmpty && m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 && m_inventory.NrOfItems() == 0 && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] items = pkg.GetArray();
        m_lastLoaded = items;
        m_nview.GetZDO().Set(ZDOVars.s_items, items);
    }

    // Reads the items from the ZDO; false when there is nothing to read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        byte[] items = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        m_lastLoaded = items;
        if (items == null || items.Length == 0) return false;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(items));
        }
        finally
        {
            m_loading = false;
        }
        return true;
    }

    public bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    /// <summary>Whether it is open on this machine (the ZDO's in-use flag tells whether anyone has it open).</summary>
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Whether that player may open the chest: anyone for a public one, its builder for a private one.
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = GetHoverName();
        string text = m_inventory.NrOfItems() == 0 ? name + " ( $piece_container_empty )" : name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // Opens the chest in the inventory window for the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player != null && !CheckAccess(player.GetPlayerID())) return true;
        if (InventoryGui.instance != null && character == Player.m_localPlayer) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
