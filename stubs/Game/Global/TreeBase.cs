// Stand-in for the game's TreeBase: a standing tree with health; chopping (a good enough axe) brings it down,
// leaving its stump, a fallen log and its drops (a tree's seeds).
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public GameObject m_stubPrefab;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier) return;
        float damage = hit.m_damage.m_chop;
        if (damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        Vector3 dir = hit.m_dir;
        DestructibleDrops.Spawn(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) SpawnLog(dir);
        DestructibleDrops.Drop(m_dropWhenDestroyed, transform.position);
        DestructibleDrops.Remove(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
        DestructibleDrops.Spawn(m_logPrefab, at.position, at.rotation);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}
