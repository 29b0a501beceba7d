// Stand-in for the game's Character: a living creature with health, faction and level that moves straight where it is sent
// (solid things and shut doors stop it), takes damage and dies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_aiSkipTarget;
    public bool m_flying;
    public bool m_tolerateWater = true;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_flyFastSpeed = 12f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_swimSpeed = 2f;
    public Transform m_eye;
    public HitData.DamageModifiers m_damageModifiers;

    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public GameObject m_visual;
    public SEMan m_seman;
    public HitData m_lastHit;
    public bool m_blocking;
    public float m_maxAirAltitude = -10000f;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_currentVel = Vector3.zero;
    public bool m_run;
    public bool m_walk;
    public bool m_dead;
    public bool m_tamed;
    public int m_level = 1;
    public float m_staggerTimer;

    // The health and level kept here when the character has no ZDO to keep them in.
    private float m_healthValue = float.NaN;
    private float m_maxHealthValue = float.NaN;

    protected virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_visual == null) m_visual = gameObject;
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_lookYaw = Quaternion.LookRotation(new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // Moves straight along the move direction at the speed of the gait, turning to face it (the body keeps its size's
    // radius from solid things); standing, turns to face the look direction. Only the machine that owns it moves it.
    protected virtual void FixedUpdate()
    {
        if (IsDead())
        {
            m_currentVel = Vector3.zero;
            return;
        }

        float dt = Time.fixedDeltaTime;
        Vector3 dir = m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() ? m_moveDir : Vector3.zero;
        if (!IsFlying()) dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            float speed = IsFlying() ? (m_run ? m_flyFastSpeed : m_speed)
                : IsSwimming() ? m_swimSpeed
                : m_run ? m_runSpeed
                : m_walk ? m_walkSpeed
                : m_speed;
            Vector3 step = dir.normalized * Mathf.Min(dir.magnitude, 1f) * speed;
            Vector3 here = transform.position;
            Vector3 next = here + step * dt;
            if (!IsFlying() && !IsSwimming())
            {
                // Solid things and shut doors stop the body its radius off them; it slides along them where it can.
                float body = WalkingGrid.RadiusOf(m_baseAI != null ? m_baseAI.m_pathAgentType : Pathfinding.AgentType.Humanoid);
                if (WalkingGrid.Stops(here, next, body))
                {
                    Vector3 slid = WalkingGrid.Slide(here, next, body);
                    Vector3 alongX = new Vector3(next.x, here.y, here.z), alongZ = new Vector3(here.x, here.y, next.z);
                    next = slid != here ? slid : !WalkingGrid.Stops(here, alongX, body) ? alongX : !WalkingGrid.Stops(here, alongZ, body) ? alongZ : here;
                }
            }
            if (!IsFlying()) next.y = StandingHeight(next);
            transform.position = next;
            Vector3 moved = next - here;
            if (!IsFlying()) moved.y = 0f;
            m_currentVel = moved / dt;
        }
        else
        {
            m_currentVel = Vector3.zero;
        }
        // Standing or walking, the body turns towards where it looks, at its turn speed.
        if (!IsAttached()) transform.rotation = Quaternion.RotateTowards(transform.rotation, m_lookYaw, (IsRunning() ? m_runTurnSpeed : m_turnSpeed) * dt);

        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        CheckDeath();
    }

    // The height to stand at: the highest ground or floor under the feet (a foot's breadth round the point), up to a
    // step's height above them.
    private float StandingHeight(Vector3 at)
    {
        float height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : 0f;
        const float step = 0.6f;
        const float foot = 0.2f;
        Vector3 from = new Vector3(at.x, transform.position.y + step + foot, at.z);
        foreach (RaycastHit hit in Physics.SphereCastAll(from, foot, Vector3.down, step + 3f))
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null) continue;
            if (hit.point.y > height) height = hit.point.y;
        }
        return height;
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in GetAllCharacters())
        {
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
        }
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsOwner()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI != null ? m_baseAI : GetComponent<BaseAI>();
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public virtual bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
    }

    // Health and the largest health, kept in the ZDO when there is one.
    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return float.IsNaN(m_healthValue) ? GetMaxHealth() : m_healthValue;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (health < 0f) health = 0f;
        m_healthValue = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public virtual float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("max_health", GetMaxHealthBase());
        return float.IsNaN(m_maxHealthValue) ? GetMaxHealthBase() : m_maxHealthValue;
    }

    // Body armour counts only what a player wears; other bodies have none of their own.
    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public virtual float GetMaxHealthBase()
    {
        return m_health;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealthValue = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    // A hit on this character: dealt with at once where this machine owns it, else sent to the machine that does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        if (!IsOwner())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
            return;
        }
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || !IsOwner()) return;
        m_lastHit = hit;
        if (this is Humanoid humanoid && humanoid.BlockAttack(hit, hit.GetAttacker())) return;
        m_damageModifiers.Apply(ref hit.m_damage);
        if (hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
        {
            transform.position += new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized * Mathf.Min(hit.m_pushForce * 0.01f, 1f);
        }
        if (hit.m_staggerMultiplier > 0f && hit.GetTotalDamage() > GetMaxHealth() * 0.4f) m_staggerTimer = 0.5f;
        ApplyDamage(hit, true, true);
        if (m_baseAI != null && hit.HaveAttacker()) m_baseAI.OnDamaged(hit.GetTotalDamage(), hit.GetAttacker());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (InGodMode()) return;
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_onDeath?.Invoke();
        m_moveDir = Vector3.zero;
        // A player who dies comes back at the spawn point.
        if (IsPlayer() && Game.instance != null) Game.instance.RequestRespawn(10f, true);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public HitData GetLastHit()
    {
        return m_lastHit;
    }

    // A message to the character: only a player shows one.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool useLocalization = true)
    {
    }

    public virtual bool InGodMode()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public bool IsBlocking()
    {
        return m_blocking;
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    // In water deeper than a little over a creature's knees.
    public bool IsSwimming()
    {
        if (IsFlying()) return false;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
        return ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel - Mathf.Max(ground, transform.position.y) > 1.2f;
    }

    public bool IsOnGround()
    {
        return !IsFlying();
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public float GetRadius()
    {
        var capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.radius : 0.5f;
    }

    public float GetHeight()
    {
        var capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.height : 1.8f;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up * (GetHeight() / 2f);
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * GetHeight();
    }

    public Vector3 GetHeadPoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
        UpdateEyeRotation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateEyeRotation()
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsRunning()
    {
        return m_run && m_moveDir.sqrMagnitude > 0.0001f;
    }

    // Movement that animations would add: none here, the character moves in FixedUpdate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion()
    {
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        // A roll from a low end that rises with the skill, up to 1; one who has no skills (a creature) has none to roll.
        if (GetComponent<Skills>() == null) return 1f;
        float low = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(GetSkillFactor(skill)));
        return Random.Range(low, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        return "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    public float m_jumpForce = 8f;

    // Feet below the water's surface.
    public bool InWater()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    }

    // A jump gives an upward push to the current velocity while standing on the ground.
    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround()) return;
        m_currentVel.y = m_jumpForce;
    }

    /// <summary>Nothing here plays a dodge roll, so no character is ever in one.</summary>
    public virtual bool InDodge() => false;
    /// <summary>Called when the character dies.</summary>
    public System.Action m_onDeath;

    /// <summary>Called with the damage taken and the attacker (null when none).</summary>
    public System.Action<float, Character> m_onDamaged;
}
