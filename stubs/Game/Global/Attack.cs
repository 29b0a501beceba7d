// Stand-in for the game's Attack: a weapon's attack, its kind, reach, the melee blow that hits what stands in front and
// the shot that strikes what it meets first.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public string m_drawAnimationState = "";
    public float m_drawDurationMin;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_recoilPushback;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
    public string m_attackOriginJoint = "";
    public GameObject m_attackProjectile;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public bool m_hitTerrain = true;
    public bool m_lowerDamagePerHit = true;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData m_ammoItem;

    // A shot needs ammunition of the kind its weapon takes: the one worn, else any in the bag.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target = null)
    {
        if (character == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_ammoItem = null;
        string ammoType = weapon != null ? weapon.m_shared.m_ammoType : "";
        if (m_attackType == AttackType.Projectile && !string.IsNullOrEmpty(ammoType))
        {
            ItemDrop.ItemData worn = character.m_ammoItem;
            m_ammoItem = worn != null && worn.m_shared.m_ammoType == ammoType && character.GetInventory().ContainsItem(worn) ? worn
                : character.GetInventory().GetAllItems().Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoType);
            if (m_ammoItem == null) return false;
        }
        return true;
    }

    public void Stop()
    {
    }

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile)
        {
            Shoot();
            return;
        }
        if (m_attackType == AttackType.TriggerProjectile || m_attackType == AttackType.None) return;
        DoMeleeAttack();
    }

    // A shot flies straight from the eyes at the target (or ahead) over the attack's range and strikes the first solid
    // thing or creature it meets, with the weapon's damage and its ammunition's; one of the ammunition is spent.
    private void Shoot()
    {
        if (m_character == null) return;
        if (m_ammoItem != null && !m_character.GetInventory().RemoveOneItem(m_ammoItem)) return;
        Transform body = m_character.transform;
        Vector3 from = m_character.GetEyePoint();
        Vector3 dir = m_target != null ? m_target.GetCenterPoint() - from : body.forward;
        if (dir.sqrMagnitude < 0.0001f) return;
        foreach (RaycastHit hit in Physics.RaycastAll(from, dir.normalized, m_attackRange > 0f ? m_attackRange : 40f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            Collider c = hit.collider;
            if (c == null || c.GetComponentInParent<Character>() == m_character) continue;
            IDestructible struck = c.GetComponentInParent<IDestructible>();
            if (struck == null)
            {
                if (c.GetComponentInParent<ItemDrop>() != null) continue;
                Door door = c.GetComponentInParent<Door>();
                if (door != null && door.GetState() != 0) continue;
                return;
            }
            if (struck is Character other && !BaseAI.IsEnemy(m_character, other)) continue;
            HitData shot = new HitData();
            shot.m_damage = m_weapon != null ? m_weapon.GetDamage() : default(HitData.DamageTypes);
            if (m_ammoItem != null) shot.m_damage = Sum(shot.m_damage, m_ammoItem.GetDamage());
            shot.m_damage.Modify(m_damageMultiplier);
            shot.m_point = hit.point;
            shot.m_dir = dir.normalized;
            shot.m_hitCollider = c;
            shot.m_blockable = true;
            shot.m_dodgeable = true;
            shot.m_ranged = true;
            shot.m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None;
            shot.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            shot.SetAttacker(m_character);
            struck.Damage(shot);
            return;
        }
    }

    private static HitData.DamageTypes Sum(HitData.DamageTypes a, HitData.DamageTypes b)
    {
        a.m_damage += b.m_damage;
        a.m_blunt += b.m_blunt;
        a.m_slash += b.m_slash;
        a.m_pierce += b.m_pierce;
        a.m_chop += b.m_chop;
        a.m_pickaxe += b.m_pickaxe;
        a.m_fire += b.m_fire;
        a.m_frost += b.m_frost;
        a.m_lightning += b.m_lightning;
        a.m_poison += b.m_poison;
        a.m_spirit += b.m_spirit;
        return a;
    }

    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

    // Whether something solid (of the mask's layers) other than the struck thing stands on the line from the swing (or
    // the eyes) to the point struck (a creature's middle): creatures, dropped items and open doors don't count.
    internal static bool Walled(Vector3 from, Vector3 point, IDestructible struck, int mask)
    {
        Vector3 line = point - from;
        if (line.sqrMagnitude < 0.0001f) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(from, line, line.magnitude, mask, QueryTriggerInteraction.Ignore))
        {
            Collider c = hit.collider;
            if (c == null || c.GetComponentInParent<IDestructible>() == struck || c.GetComponentInParent<Character>() != null
                || c.GetComponentInParent<ItemDrop>() != null) continue;
            Door door = c.GetComponentInParent<Door>();
            if (door != null && door.GetState() != 0) continue;
            return true;
        }
        return false;
    }

    // Hits what stands within reach in front of the attacker and in the open from it (not behind a wall): each thing that
    // takes damage once, with the weapon's damage; a blow on a tree, its log or its stump is a chop, as strong as the
    // attacker's roll at woodcutting.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (m_character == null) return;
        Transform body = m_character.transform;
        Vector3 center = body.position + Vector3.up * m_attackHeight + body.forward * (m_attackRange * 0.5f) + body.right * m_attackOffset;
        float radius = m_attackRange * 0.5f + Mathf.Max(m_attackRayWidth, 0.3f);
        var struck = new HashSet<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(center, radius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (collider == null) continue;
            IDestructible destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null || destructible == (IDestructible)m_character || !struck.Add(destructible)) continue;
            if (destructible is Character other && !BaseAI.IsEnemy(m_character, other)) continue;
            Vector3 point = collider.ClosestPoint(center);
            if (Walled(body.position + Vector3.up * m_attackHeight, destructible is Character aimed ? aimed.GetCenterPoint() : point, destructible, s_solidMask)) continue;
            HitData hit = new HitData();
            hit.m_damage = m_weapon != null ? m_weapon.GetDamage() : default(HitData.DamageTypes);
            hit.m_damage.Modify(m_damageMultiplier);
            if (destructible.GetDestructibleType() == DestructibleType.Tree) hit.m_damage.Modify(m_character.GetRandomSkillFactor(Skills.SkillType.WoodCutting));
            hit.m_toolTier = (short)(m_weapon != null ? m_weapon.m_shared.m_toolTier : 0);
            hit.m_pushForce = m_weapon != null ? m_weapon.m_shared.m_attackForce * m_forceMultiplier : 0f;
            hit.m_point = point;
            hit.m_dir = (point - body.position).normalized;
            hit.m_hitCollider = collider;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            destructible.Damage(hit);
        }
    }
}
