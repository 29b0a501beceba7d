// Stand-in for the game's MineRock: a rock with health; a good enough pickaxe breaks it into its drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "Rock";
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (hit.m_toolTier < m_minToolTier) return;
        // No hit or destroyed effect is played here, unlike the game, which plays both.
        float damage = hit.m_damage.m_pickaxe;
        if (damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        DestructibleDrops.Drop(m_dropItems, transform.position);
        DestructibleDrops.Remove(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
}
