// Stand-in for the game's CookingStation: slots (kept in its ZDO) where raw items cook into their cooked item with game time over a fire or on its own fuel, and burn when left on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps each slot's item name, cooked seconds and status under the keys slot, slottime and
/// slotstatus plus the slot index, in the ZDO when there is one and in a local dictionary
/// otherwise. UpdateCooking runs once a second on the owner and adds the game time since its last
/// run to every slot. With a cook time of 10, 12 seconds gives a Done cooked item with 2 seconds
/// carried over. When overcooking is on, the item burns once that carry passes 10, which is past 20
/// seconds in all. While lit, fuel drains one unit per m_secPerFuel seconds.
/// </summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    // Where the station keeps its slots when it has no ZDO.
    private readonly Dictionary<string, object> m_local = new Dictionary<string, object>();
    private double m_lastTime = -1.0;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (HasZDO)
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        }
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    // On the owner: puts an item of that prefab on a free slot, when the station cooks it.
    private void RPC_AddItem(long sender, string itemName, bool single)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone);
    }

    // On the owner: takes up to that many done (or burnt) items off, each dropped at the spawn point.
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < amount; i++)
        {
            if (!RemoveDoneItem()) return;
        }
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    private bool HasZDO => m_nview != null && m_nview.IsValid();

    private string GetString(string key)
    {
        if (HasZDO) return m_nview.GetZDO().GetString(key, "");
        return m_local.TryGetValue(key, out object v) ? (string)v : "";
    }

    private float GetFloat(string key, float def = 0f)
    {
        if (HasZDO) return m_nview.GetZDO().GetFloat(key, def);
        return m_local.TryGetValue(key, out object v) ? (float)v : def;
    }

    private int GetInt(string key)
    {
        if (HasZDO) return m_nview.GetZDO().GetInt(key, 0);
        return m_local.TryGetValue(key, out object v) ? (int)v : 0;
    }

    private void Set(string key, object value)
    {
        m_local[key] = value;
        if (!HasZDO) return;
        if (value is string s) m_nview.GetZDO().Set(key, s);
        else if (value is float f) m_nview.GetZDO().Set(key, f);
        else if (value is int i) m_nview.GetZDO().Set(key, i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out int quality)
    {
        itemName = GetString("slot" + slot);
        cookedTime = GetFloat("slottime" + slot);
        status = (Status)GetInt("slotstatus" + slot);
        quality = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        Set("slot" + slot, itemName ?? "");
        Set("slottime" + slot, cookedTime);
        Set("slotstatus" + slot, (int)status);
    }

    public float GetFuel()
    {
        if (HasZDO) return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        return GetFloat("fuel");
    }

    public void SetFuel(float fuel)
    {
        fuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
        m_local["fuel"] = fuel;
        if (HasZDO) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    // Lit by its own fuel, or by a burning area (a fire) under it.
    public bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.5f) != null;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        }
        return null;
    }

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        }
        return false;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (GetString("slot" + i) == "") return i;
        }
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out _, out Status status, out _);
            if (name != "" && status != Status.NotDone) return true;
        }
        return false;
    }

    // Cooks what is on the slots by the game time gone by: cooked once past its cook time, burnt when left on twice as long.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (HasZDO && !m_nview.IsOwner()) return;
        double now = Now();
        double last = HasZDO ? m_nview.GetZDO().GetLong("StartTime", 0L) / 1000.0 : m_lastTime;
        if (last <= 0.0) last = now;
        float elapsed = (float)(now - last);
        m_lastTime = now;
        if (HasZDO) m_nview.GetZDO().Set("StartTime", (long)(now * 1000.0));
        if (elapsed <= 0f) return;
        bool lit = IsFireLit();
        if (m_useFuel && lit) SetFuel(GetFuel() - elapsed / Mathf.Max(1, m_secPerFuel));
        if (!lit) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out float cooked, out Status status, out _);
            if (name == "" || status == Status.Burnt) continue;
            cooked += elapsed;
            if (status == Status.NotDone)
            {
                ItemConversion conversion = GetItemConversion(name);
                if (conversion == null)
                {
                    SetSlot(i, name, cooked, status);
                    continue;
                }
                if (cooked > conversion.m_cookTime)
                {
                    SetSlot(i, conversion.m_to != null ? conversion.m_to.gameObject.name : name, cooked - conversion.m_cookTime, Status.Done);
                }
                else
                {
                    SetSlot(i, name, cooked, Status.NotDone);
                }
            }
            else
            {
                ItemConversion from = null;
                foreach (ItemConversion conversion in m_conversion)
                {
                    if (conversion.m_to != null && conversion.m_to.gameObject.name == name) from = conversion;
                }
                float burnAfter = from != null ? from.m_cookTime : 10f;
                if (m_canOvercookItems && m_overCookedItem != null && cooked > burnAfter)
                {
                    SetSlot(i, m_overCookedItem.gameObject.name, 0f, Status.Burnt);
                }
                else
                {
                    SetSlot(i, name, cooked, status);
                }
            }
        }
    }

    // Puts a raw item from the user's bag on a free slot.
    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !IsItemAllowed(item)) return false;
        int slot = GetFreeSlot();
        if (slot < 0) return false;
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) prefab = conversion.m_from.gameObject.name;
        }
        if (user != null) user.GetInventory().RemoveItem(item, 1);
        SetSlot(slot, prefab, 0f, Status.NotDone);
        return true;
    }

    // Takes the first done (or burnt) item off and drops it at the spawn point.
    public bool RemoveDoneItem(Humanoid user = null)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out _, out Status status, out _);
            if (name == "" || status == Status.NotDone) continue;
            SetSlot(i, "", 0f, Status.NotDone);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab != null)
            {
                Vector3 at = (m_spawnPoint != null ? m_spawnPoint.position : transform.position) + Vector3.up * 0.2f;
                GameObject go = Instantiate(prefab, at, Quaternion.identity);
                ItemDrop.OnCreateNew(go);
            }
            return true;
        }
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (HaveDoneItem()) return RemoveDoneItem(user);
        if (user == null) return false;
        foreach (ItemDrop.ItemData item in user.GetInventory().GetAllItems())
        {
            if (IsItemAllowed(item)) return CookItem(user, item);
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (m_useFuel && m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1f) return false;
            user.GetInventory().RemoveItem(item, 1);
            SetFuel(GetFuel() + 1f);
            return true;
        }
        return CookItem(user, item);
    }

    /// <summary>
    /// The hover text here is only the localized name; the game's own cooking station also adds a
    /// use prompt to it.
    /// </summary>
    public string GetHoverText()
    {
        string text = GetHoverName();
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
