// Stand-in for the game's MonsterAI: a hostile creature's brain; it picks the nearest enemy it sees (or an
// enemy's building), looking round again every 2 s, walks to it at its run speed (BaseAI's walking) and strikes it with its weapon once within reach
// and, a creature, in its sight (nothing solid between its eyes and the target); struck by an enemy, it turns on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_interceptTimeMax;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_circulateWhileCharging;
    public float m_randomMoveRange = 5f;
    public bool m_fleeIfNotAlerted;
    public float m_attackRange = 1.5f;

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private bool m_beenAtLastPos;
    private Vector3 m_patrolPoint;
    private bool m_patrol;
    private bool m_eventCreature;
    private float m_lastAttackTime = -1000f;
    private float m_updateTargetTimer;

    /// <summary>Thinks where this machine owns the creature: picks its target and walks straight to it.</summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || m_character == null || m_character.IsDead()) return false;
        UpdateTarget(m_character as Humanoid, dt, out _, out _);
        Vector3 goal;
        if (m_targetCreature != null) goal = m_targetCreature.transform.position;
        else if (m_targetStatic != null) goal = m_targetStatic.transform.position;
        else if (m_patrol) goal = m_patrolPoint;
        else return true;
        if (m_targetCreature != null || m_targetStatic != null) SetAlerted(true);
        m_lastKnownTargetPos = goal;
        Humanoid body = m_character as Humanoid;
        if ((m_targetCreature != null || m_targetStatic != null) && body != null && Attacks(body, goal)) return true;
        m_beenAtLastPos = MoveTo(dt, goal, Mathf.Min(m_attackRange, Reach(body)), m_targetCreature != null || m_targetStatic != null);
        return true;
    }

    /// <summary>How near it strikes from: its weapon's reach, or its own attack range without one.</summary>
    private float Reach(Humanoid body)
    {
        ItemDrop.ItemData weapon = body != null ? body.GetCurrentWeapon() : null;
        return weapon != null && weapon.m_shared.m_aiAttackRange > 0f ? weapon.m_shared.m_aiAttackRange : m_attackRange;
    }

    /// <summary>Within its weapon's reach of the target (a creature in its sight) it stands, turns to it and strikes, once
    /// each attack interval.</summary>
    private bool Attacks(Humanoid body, Vector3 goal)
    {
        ItemDrop.ItemData weapon = body.GetCurrentWeapon();
        if (weapon == null) return false;
        if (Utils.DistanceXZ(transform.position, goal) > Reach(body) && !body.InAttack()) return false;
        if (!body.InAttack() && m_targetCreature != null && !InSight(m_targetCreature)) return false;
        StopMoving();
        m_beenAtLastPos = true;
        LookAt(m_targetCreature != null ? m_targetCreature.GetCenterPoint() : goal);
        if (body.InAttack() || Time.time - m_lastAttackTime < weapon.m_shared.m_aiAttackInterval || !IsLookingAt(goal, 20f)) return true;
        if (body.StartAttack(m_targetCreature, false)) m_lastAttackTime = Time.time;
        return true;
    }

    // What blocks its sight: the solid layers a blow can't pass, and the ground.
    private static readonly int s_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>The one it is after, else the nearest living enemy it sees within view range (a player in ghost mode unseen), else the
    /// nearest piece of an enemy's; every 2 s (not mid-swing) it looks round again and goes for the nearest enemy it then sees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_character == null) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !m_targetCreature)) m_targetCreature = null;
        // It keeps the one it is after while that one is still an enemy in view range (a player in ghost mode unseen).
        if (m_targetCreature != null && (!IsEnemy(m_character, m_targetCreature)
            || m_targetCreature is Player hidden && hidden.InGhostMode()
            || Vector3.Distance(transform.position, m_targetCreature.transform.position) > m_viewRange)) m_targetCreature = null;
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            // A player in ghost mode goes unnoticed.
            if (other is Player ghost && ghost.InGhostMode()) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < bestDistance && Sees(other))
            {
                best = other;
                bestDistance = distance;
            }
        }
        m_updateTargetTimer -= dt;
        bool lookAgain = m_updateTargetTimer <= 0f && !m_character.InAttack();
        if (lookAgain) m_updateTargetTimer = 2f;
        if (m_targetCreature == null || lookAgain && best != null) m_targetCreature = best;
        canSeeTarget = m_targetCreature != null;
        canHearTarget = canSeeTarget;
        if (m_targetCreature == null && m_attackPlayerObjects)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, m_viewRange, pieces);
            Piece nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Piece piece in pieces)
            {
                if (!piece.IsPlacedByPlayer() || !piece.m_randomTarget) continue;
                float distance = Vector3.Distance(transform.position, piece.transform.position);
                if (distance < nearestDistance)
                {
                    nearest = piece;
                    nearestDistance = distance;
                }
            }
            m_targetStatic = nearest;
        }
        else
        {
            m_targetStatic = null;
        }
        return m_targetCreature != null || m_targetStatic != null;
    }

    /// <summary>Whether it sees the other: within its view angle (all round once alerted), nothing solid between its eyes and
    /// it. It hears nobody: no one makes a noise here.</summary>
    private bool Sees(Character other)
    {
        if (!IsAlerted() && Vector3.Angle(transform.forward, other.GetCenterPoint() - m_character.GetEyePoint()) > m_viewAngle / 2f) return false;
        return InSight(other);
    }

    /// <summary>Nothing solid between its eyes and the other.</summary>
    private bool InSight(Character other) => !Attack.Walled(m_character.GetEyePoint(), other.GetCenterPoint(), other, s_viewBlockMask);

    /// <summary>Struck by an enemy, it turns on the one who struck it.</summary>
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_character != null && !attacker.IsDead() && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_targetStatic = null;
        }
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public StaticTarget GetStaticTarget() => m_targetStatic;

    public bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;

    public void SetTarget(Character target) => m_targetCreature = target;

    /// <summary>Patrols about where it stands now.</summary>
    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }

    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;

    public bool IsEventCreature() => m_eventCreature;
}
