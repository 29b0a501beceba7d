// Stand-in for the game's Fireplace: a fire whose fuel, kept in its ZDO, burns down with game time; fuel is added by hand or by item.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 5000f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;

    public float m_burningRadius = 1f;

    public ZNetView m_nview;
    private EffectArea m_fireArea;
    private float m_fuelValue = float.NaN;
    private double m_lastTime = -1.0;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        // The flames: a burning, hot area over the fire while it burns (the fire's own, when it has one).
        m_fireArea = GetComponentInChildren<EffectArea>(true);
        if (m_fireArea == null)
        {
            var area = new GameObject("FireArea");
            area.transform.SetParent(transform, false);
            m_fireArea = area.AddComponent<EffectArea>();
            m_fireArea.m_type = EffectArea.Type.Burning | EffectArea.Type.Fire | EffectArea.Type.Heat;
            m_fireArea.m_radius = m_burningRadius;
        }
        if (m_nview != null) m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    // Fuel put in by someone else: the owner adds it, up to the fire's most.
    private void RPC_AddFuelAmount(long sender, float amount)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        SetFuel(GetFuel() + amount);
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public float GetFuel()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_startFuel);
        return float.IsNaN(m_fuelValue) ? m_startFuel : m_fuelValue;
    }

    public void SetFuel(float fuel)
    {
        fuel = Mathf.Clamp(fuel, 0f, m_maxFuel);
        m_fuelValue = fuel;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    // Burns the fuel the game time since the last update used (one unit every m_secPerFuel seconds).
    public void UpdateFireplace()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        double now = Now();
        double last = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("lastTime", 0L) / 1000.0 : m_lastTime;
        if (last <= 0.0) last = now;
        float elapsed = (float)(now - last);
        m_lastTime = now;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("lastTime", (long)(now * 1000.0));
        if (!m_infiniteFuel && elapsed > 0f && m_secPerFuel > 0f)
        {
            float fuel = GetFuel();
            if (fuel > 0f) SetFuel(fuel - elapsed / m_secPerFuel);
        }
        bool burning = IsBurning();
        if (m_fireArea != null && m_fireArea.transform.parent == transform && m_fireArea.gameObject != m_enabledObject) m_fireArea.gameObject.SetActive(burning);
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_enabledObjectHigh != null && m_enabledObjectLow != null)
        {
            bool high = GetFuel() > m_maxFuel * 0.5f;
            m_enabledObjectHigh.SetActive(burning && high);
            m_enabledObjectLow.SetActive(burning && !high);
        }
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || GetFuel() > 0f;
    }

    // Adds one fuel from the user's inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_infiniteFuel || m_fuelItem == null || user == null) return false;
        Inventory inventory = user.GetInventory();
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (inventory == null || !inventory.HaveItem(fuelName)) return false;
        if (GetFuel() > m_maxFuel - 1f) return false;
        // In this stub the fuel is added right here, whether or not this client owns the fire,
        // while the game's Fireplace sends it to the owner by a network call.
        inventory.RemoveItem(fuelName, 1);
        SetFuel(GetFuel() + 1f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (m_infiniteFuel || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1);
        SetFuel(GetFuel() + 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName() + (m_infiniteFuel ? "" : " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + (int)m_maxFuel + " )");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
