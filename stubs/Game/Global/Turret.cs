// Stand-in for the game's Turret: a ballista with its ammo (count and type kept in its ZDO) and its aim limits.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public string m_name = "Turret";
    public Transform m_eye;
    public float m_horizontalAngle = 25f;
    public float m_verticalAngle = 20f;
    public float m_viewDistance = 10f;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public int m_maxAmmo = 40;
    public ItemDrop m_defaultAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZNetView m_nview;
    private Character m_target;
    private float m_updateTargetTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo) : 0;

    public string GetAmmoType() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType, DefaultAmmoName()) : DefaultAmmoName();

    private string DefaultAmmoName() => m_defaultAmmo != null ? m_defaultAmmo.name : "";

    /// <summary>Loads one bolt of that item, when it is an allowed ammo and there is room.</summary>
    private void RPC_AddAmmo(long sender, string name)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool allowed = m_allowedAmmo.Exists(a => a.m_ammo != null && a.m_ammo.name == name);
        int ammo = GetAmmo();
        if (!allowed || ammo >= m_maxAmmo || (ammo > 0 && GetAmmoType() != name)) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, ammo + 1);
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
    }

    public string GetHoverText() => m_name + " (" + GetAmmo() + "/" + m_maxAmmo + ")";

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
