// Stand-in for the game's Aoe: an area that hurts what is in it (a fire's flames) every m_hitInterval seconds.
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public bool m_useTriggers;
    public Collider m_useCollider;
    public bool m_hitOwner;
    public bool m_hitEnemy = true;
    public bool m_hitFriendly = true;
    public int m_toolTier;

    private float m_hitTimer;

    // Deals the damage to each character within reach, once every interval.
    protected virtual void FixedUpdate()
    {
        if (m_hitInterval <= 0f) return;
        m_hitTimer -= Time.fixedDeltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        float reach = m_useCollider != null ? Mathf.Max(m_useCollider.bounds.extents.x, m_useCollider.bounds.extents.z) : m_radius;
        Vector3 center = m_useCollider != null ? m_useCollider.bounds.center : transform.position;
        // Hits every living character in reach and ignores m_hitOwner, m_hitEnemy, m_hitFriendly
        // and m_useTriggers, which the game's Aoe heeds.
        foreach (Character character in Character.GetAllCharacters().ToArray())
        {
            if (character == null || character.IsDead()) continue;
            if (Vector3.Distance(character.transform.position, center) > reach) continue;
            var hit = new HitData
            {
                m_damage = m_damage,
                m_point = character.GetCenterPoint(),
                m_dir = (character.transform.position - center).normalized,
                m_toolTier = (short)m_toolTier,
                m_hitType = m_damage.m_fire > 0f ? HitData.HitType.Burning : HitData.HitType.EnemyHit
            };
            character.Damage(hit);
        }
    }
}
