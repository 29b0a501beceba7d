// Stand-in for the game's Pickable: a bush or plant whose item can be picked, coming back after its respawn time.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public bool m_hideWhenPicked;
    public EffectList m_pickEffector = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        }
    }

    /// <summary>A picked one grows back once its respawn time has passed.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !GetPicked() || m_respawnTimeMinutes <= 0f) return;
        long pickedAt = m_nview.GetZDO().GetLong(s_pickedTime);
        if (ZNet.instance != null && (ZNet.instance.GetTime() - new System.DateTime(pickedAt)).TotalMinutes >= m_respawnTimeMinutes)
            SetPicked(false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_picked);

    public bool CanBePicked() => !GetPicked();

    /// <summary>
    /// Only the name here; the game's hover text also gives the use key and the pick prompt.
    /// </summary>
    public string GetHoverText() => GetHoverName();

    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : (m_itemPrefab != null ? m_itemPrefab.name : name);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || GetPicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetPicked()) return;
        int amount = m_amount + bonus;
        // No pick effect is played here; the game plays m_pickEffector when the plant is picked.
        for (int i = 0; i < amount; i++) Drop();
        if (m_respawnTimeMinutes > 0f || !m_hideWhenPicked) SetPicked(true);
        else DestructibleDrops.Remove(gameObject);
    }

    private void Drop()
    {
        if (m_itemPrefab == null) return;
        Vector3 at = transform.position + Vector3.up * 0.2f + new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f));
        Object.Instantiate(m_itemPrefab, at, Quaternion.identity);
    }

    private void SetPicked(bool picked)
    {
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", picked);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Other clients do nothing here; in the game each client also shows or hides the picked
        // look.
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(s_picked, picked);
            if (picked && ZNet.instance != null) m_nview.GetZDO().Set(s_pickedTime, ZNet.instance.GetTime().Ticks);
        }
    }
}
