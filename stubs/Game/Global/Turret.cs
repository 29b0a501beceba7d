// Stand-in for the game's Turret: a ballista with its ammo (count and type kept in its ZDO) and its aim limits; loaded,
// it aims at the nearest creature in its sight and shoots it.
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

    public float m_attackCooldown = 1f;

    private ZNetView m_nview;
    private Character m_target;
    private float m_updateTargetTimer;
    private float m_shootTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    // Loaded, it looks for the nearest creature in its sight every two seconds and shoots a bolt of its ammunition at it
    // each cooldown; the bolt strikes the first thing on its line.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetAmmo() <= 0)
        {
            m_target = null;
            return;
        }
        Transform eye = m_eye != null ? m_eye : transform;
        m_updateTargetTimer -= Time.deltaTime;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            m_target = BaseAI.FindClosestCreature(transform, eye.position, 0f, m_viewDistance, m_horizontalAngle * 2f, false, false, false,
                m_targetPlayers, m_targetTamed);
        }
        m_shootTimer -= Time.deltaTime;
        if (m_target == null || m_target.IsDead() || m_shootTimer > 0f) return;
        m_shootTimer = m_attackCooldown;
        ItemDrop bolt = m_allowedAmmo.Find(a => a.m_ammo != null && a.m_ammo.name == GetAmmoType())?.m_ammo;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() - 1);
        Vector3 dir = m_target.GetCenterPoint() - eye.position;
        foreach (RaycastHit hit in Physics.RaycastAll(eye.position, dir, m_viewDistance * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            IDestructible struck = hit.collider.GetComponentInParent<IDestructible>();
            if (struck != null && bolt != null)
            {
                HitData shot = new HitData { m_damage = bolt.m_itemData.GetDamage(), m_point = hit.point, m_dir = dir.normalized, m_hitCollider = hit.collider };
                shot.m_ranged = true;
                shot.m_hitType = HitData.HitType.Turret;
                struck.Damage(shot);
            }
            return;
        }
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
