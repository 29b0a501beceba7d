// Stand-in for the game's Destructible: a thing with health kept in its ZDO (stumps, rocks, bushes) that takes hits and breaks, leaving its drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public bool m_autoCreateFragments;

    public ZNetView m_nview;
    private bool m_destroyed;
    private float m_healthValue = float.NaN;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return float.IsNaN(m_healthValue) ? m_health : m_healthValue;
    }

    private void SetHealth(float health)
    {
        m_healthValue = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed) return;
        RPC_Damage(0L, hit);
    }

    // A hit below the tool tier or the damage threshold does nothing; the rest, after the thing's resistances, comes off its health.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_destroyed) return;
        if (hit.m_toolTier < m_minToolTier) return;
        HitData.DamageTypes damage = hit.m_damage;
        m_damages.Apply(ref damage);
        float total = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_chop + damage.m_pickaxe
            + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        if (total <= m_minDamageTreshold) return;
        float health = GetHealth() - total;
        SetHealth(health);
        if (health <= 0f) Destroy(hit);
    }

    // Breaks the thing: its drops and what it leaves behind appear where it stood, and it is removed.
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        Vector3 at = transform.position;
        Quaternion rotation = transform.rotation;
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, at, rotation);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
