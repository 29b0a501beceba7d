// Stand-in for the game's TreeLog: a fallen log with health; chopping splits it into its sub-logs or, for the last
// pieces, its drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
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
        // Runs the handler directly, not by RPC to the owner as in the game, so a non-owner's hit
        // is lost.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier) return;
        // Only raw chop damage counts; the game's TreeLog applies its damage modifiers and plays
        // hit effects.
        float damage = hit.m_damage.m_chop;
        if (damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool blockDrop)
    {
        if (m_subLogPrefab != null && m_subLogPoints.Length > 0)
        {
            foreach (Transform point in m_subLogPoints)
                DestructibleDrops.Spawn(m_subLogPrefab, point.position, point.rotation);
        }
        else if (m_subLogPrefab != null)
        {
            DestructibleDrops.Spawn(m_subLogPrefab, transform.position, transform.rotation);
        }
        else if (!blockDrop)
        {
            DestructibleDrops.Drop(m_dropWhenDestroyed, transform.position);
        }
        DestructibleDrops.Remove(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
}
