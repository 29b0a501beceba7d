// Stand-in for the game's MonsterAI: a hostile creature's brain; it picks the nearest enemy in view range (or an
// enemy's building) and moves straight towards it (BaseAI's walking) at its run speed.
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
        m_beenAtLastPos = MoveTo(dt, goal, m_attackRange, m_targetCreature != null || m_targetStatic != null);
        return true;
    }

    /// <summary>The nearest living enemy within view range, else the nearest piece of an enemy's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_character == null) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !m_targetCreature)) m_targetCreature = null;
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }
        if (best != null) m_targetCreature = best;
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
