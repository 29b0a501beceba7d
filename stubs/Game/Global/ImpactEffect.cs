// Stand-in for the game's ImpactEffect: damage a moving body (a rolling log) deals to what it runs into, by its speed; no physics runs collisions here, so only a caller's OnCollisionEnter deals it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    public float m_minVelocity;
    public float m_maxVelocity;
    public bool m_damageToSelf;
    public HitData.DamageTypes m_damages;
    public int m_toolTier;
    public float m_damagePlayers = 1f;
    public EffectList m_hitEffect = new EffectList();

    private Rigidbody m_body;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    // A hit at the body's speed from m_minVelocity up deals the damage, scaled up to full at m_maxVelocity, to what it hit (and to itself).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collider other)
    {
        if (other == null || m_body == null) return;
        Vector3 velocity = m_body.velocity;
        float speed = velocity.magnitude;
        if (speed < m_minVelocity) return;
        float scale = m_maxVelocity > m_minVelocity ? Mathf.Clamp01((speed - m_minVelocity) / (m_maxVelocity - m_minVelocity)) : 1f;
        Vector3 point = other.ClosestPoint(transform.position);
        Vector3 dir = velocity / speed;
        IDestructible target = other.GetComponentInParent<IDestructible>();
        if (target != null) target.Damage(MakeHit(point, dir, scale, other));
        if (m_damageToSelf)
        {
            IDestructible self = GetComponent<IDestructible>();
            if (self != null) self.Damage(MakeHit(point, -dir, scale, null));
        }
    }

    private HitData MakeHit(Vector3 point, Vector3 dir, float scale, Collider collider)
    {
        var hit = new HitData();
        hit.m_damage = m_damages;
        hit.m_damage.Modify(scale);
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_toolTier = (short)m_toolTier;
        hit.m_hitCollider = collider;
        hit.m_hitType = HitData.HitType.Impact;
        return hit;
    }
}
