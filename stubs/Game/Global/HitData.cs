// Stand-in for the game's HitData: one hit, with its damage by kind, point, direction, push and attacker.
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [System.Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 0x10,
        Fire = 0x20,
        Frost = 0x40,
        Lightning = 0x80,
        Poison = 0x100,
        Spirit = 0x200
    }

    // The damage of a hit by kind.
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // The damage that counts against a creature: chop and pickaxe only hurt trees and rocks.
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        // The kind the most damage is of.
        public DamageType GetMajorityDamageType()
        {
            DamageType kind = DamageType.Blunt;
            float most = m_blunt;
            void Check(float value, DamageType type)
            {
                if (value > most)
                {
                    most = value;
                    kind = type;
                }
            }
            Check(m_slash, DamageType.Slash);
            Check(m_pierce, DamageType.Pierce);
            Check(m_chop, DamageType.Chop);
            Check(m_pickaxe, DamageType.Pickaxe);
            Check(m_fire, DamageType.Fire);
            Check(m_frost, DamageType.Frost);
            Check(m_lightning, DamageType.Lightning);
            Check(m_poison, DamageType.Poison);
            Check(m_spirit, DamageType.Spirit);
            return kind;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        // Armour takes off half the armour value from a large hit and scales a hit smaller than twice the armour.
        public static float ApplyArmor(float dmg, float ac)
        {
            float result = dmg < ac / 2f ? dmg * dmg / ac : dmg - ac / 2f;
            return Mathf.Clamp(result, 0f, dmg);
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            Modify(ApplyArmor(total, ac) / total);
        }

        public static DamageTypes operator *(DamageTypes d, float multiplier)
        {
            d.Modify(multiplier);
            return d;
        }
    }

    // How a creature or a thing takes each kind of damage.
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        public void Apply(ref DamageTypes damage)
        {
            damage.m_blunt *= Factor(m_blunt);
            damage.m_slash *= Factor(m_slash);
            damage.m_pierce *= Factor(m_pierce);
            damage.m_chop *= Factor(m_chop);
            damage.m_pickaxe *= Factor(m_pickaxe);
            damage.m_fire *= Factor(m_fire);
            damage.m_frost *= Factor(m_frost);
            damage.m_lightning *= Factor(m_lightning);
            damage.m_poison *= Factor(m_poison);
            damage.m_spirit *= Factor(m_spirit);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public string m_statusEffect = "";
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    public ZDOID m_attacker = ZDOID.None;
    public Collider m_hitCollider;

    public HitData() { }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public bool HaveAttacker()
    {
        return !m_attacker.IsNone();
    }

    // The character whose ZDO is the attacker, found among the living characters.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && character.GetZDOID() == m_attacker) return character;
        }
        return null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }
}
