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

    // The trunk comes down the way the blow pushed it: the log lies along that way, out from the stump's edge (with no
    // way to go by, where the tree stood, as it stood).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
        Vector3 way = new Vector3(hitDir.x, 0f, hitDir.z);
        if (way.sqrMagnitude < 0.0001f)
        {
            DestructibleDrops.Spawn(m_logPrefab, at.position, at.rotation);
            return;
        }
        way.Normalize();
        float stump = m_stubPrefab != null && m_stubPrefab.GetComponent<BoxCollider>() is BoxCollider s ? Mathf.Max(s.size.x, s.size.z) * 0.5f : 0f;
        float half = m_logPrefab.GetComponent<BoxCollider>() is BoxCollider b ? b.size.z * 0.5f : 0f;
        Vector3 foot = transform.position;
        DestructibleDrops.Spawn(m_logPrefab, new Vector3(foot.x, at.position.y, foot.z) + way * (stump + half), Quaternion.LookRotation(way));
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}
