// Stand-in for the game's BaseAI: a creature's brain that finds enemies and walks its character straight along a found path to where it goes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
        Theif
    }

    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_passiveAggresive;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";

    public Character m_character;
    public ZNetView m_nview;
    public List<Vector3> m_path = new List<Vector3>();
    public float m_lastFindPathTime = -1000f;
    public Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    public bool m_lastFindPathResult;
    private bool m_pathReaches;
    public bool m_alerted;
    public bool m_aggravated;
    public float m_timeSinceHurt = 99999f;
    public Vector3 m_spawnPoint;

    protected virtual void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // The brain thinks on every physics step where this machine owns the creature.
    protected virtual void FixedUpdate()
    {
        if (Body == null || Body.IsDead()) return;
        m_timeSinceHurt += Time.fixedDeltaTime;
        UpdateAI(Time.fixedDeltaTime);
    }

    // The character this brain moves, found again if Awake was not this class's.
    private Character Body
    {
        get
        {
            if (m_character == null) m_character = GetComponent<Character>();
            return m_character;
        }
    }

    public static List<BaseAI> GetAllInstances()
    {
        s_instances.RemoveAll(ai => ai == null);
        return s_instances;
    }

    // False where another machine owns the creature; the brains that inherit think only when this is true.
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public virtual bool IsSleeping()
    {
        return false;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAggravated()
    {
        return m_aggravated;
    }

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    public float TimeSinceHurt()
    {
        return m_timeSinceHurt;
    }

    // Moves towards the point along a path, and stops within dist of it: true once there.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 here = transform.position;
        if (Utils.DistanceXZ(here, point) <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        if (!FindPath(point))
        {
            StopMoving();
            return false;
        }
        while (m_path.Count > 1 && Utils.DistanceXZ(here, m_path[0]) < 0.5f) m_path.RemoveAt(0);
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        Vector3 dir = next - here;
        dir.y = 0f;
        // On the last corner of the way: done when the way reaches the point's walkable spot (the point itself may stand
        // where nobody fits, as a chest does) or ends on the point's own floor as near as the ground lets one come; not
        // there when it ends on another floor (the ground below a raised room's wall).
        if (m_path.Count <= 1 && dir.sqrMagnitude < 0.01f)
        {
            StopMoving();
            return m_pathReaches || Mathf.Abs(next.y - point.y) <= WalkingGrid.Step;
        }
        MoveTowards(dir.normalized, run);
        return false;
    }

    // Finds a way to the target (again only when the target moved or a second has gone by); false when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPath(Vector3 target)
    {
        if (Vector3.Distance(target, m_lastFindPathTarget) < 1f && Time.time - m_lastFindPathTime < 1f && m_path.Count > 0)
        {
            return m_lastFindPathResult;
        }
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        if (Pathfinding.instance != null)
        {
            m_lastFindPathResult = Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType, false, true, false);
            m_pathReaches = m_lastFindPathResult && WalkingGrid.LastReached;
        }
        else
        {
            m_path.Clear();
            m_path.Add(target);
            m_lastFindPathResult = true;
            m_pathReaches = true;
        }
        return m_lastFindPathResult;
    }

    public bool HavePath(Vector3 target)
    {
        return Pathfinding.instance == null || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (Body == null) return;
        dir.y = Body.IsFlying() ? dir.y : 0f;
        Body.SetRun(run);
        Body.SetMoveDir(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero);
        // A walker looks along the way it goes.
        if (dir.sqrMagnitude > 0.0001f) Body.SetLookDir(dir);
    }

    public void StopMoving()
    {
        if (Body == null) return;
        Body.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        if (Body == null) return;
        Body.SetLookDir(point - Body.GetEyePoint());
    }

    // Whether the creature faces the point within minAngle degrees (or faces away from it when inverted).
    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (inverted) dir = -dir;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return true;
        return Vector3.Angle(forward, dir) < minAngle;
    }

    // The sides: monsters fight players and their creatures (tamed ones too), not wild animals; wild animals and players
    // are at odds; the Dverger fight only monsters unless angered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        bool tamedA = a.IsTamed();
        bool tamedB = b.IsTamed();
        if (tamedA || tamedB)
        {
            if (tamedA && tamedB) return false;
            if (tamedA && (fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned)) return false;
            if (tamedB && (fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned)) return false;
            Character wild = tamedA ? b : a;
            return IsMonster(wild.GetFaction()) || wild.GetFaction() == Character.Faction.AnimalsVeg;
        }
        if (fa == fb) return false;
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy)
        {
            Character.Faction other = fa == Character.Faction.TrainingDummy ? fb : fa;
            return other == Character.Faction.Players;
        }
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            Character dverger = fa == Character.Faction.Dverger ? a : b;
            Character other = fa == Character.Faction.Dverger ? b : a;
            if (IsMonster(other.GetFaction())) return true;
            BaseAI ai = dverger.GetBaseAI();
            return other.GetFaction() == Character.Faction.Players && ai != null && ai.IsAggravated();
        }
        // Wild animals and the monsters leave each other be; animals and players are at odds.
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
        {
            Character.Faction other = fa == Character.Faction.AnimalsVeg ? fb : fa;
            return other == Character.Faction.Players || other == Character.Faction.PlayerSpawned;
        }
        bool monsterA = IsMonster(fa);
        bool monsterB = IsMonster(fb);
        if (monsterA && monsterB) return false;
        return true;
    }

    private static bool IsMonster(Character.Faction faction)
    {
        return faction != Character.Faction.Players && faction != Character.Faction.PlayerSpawned
            && faction != Character.Faction.AnimalsVeg && faction != Character.Faction.Dverger
            && faction != Character.Faction.TrainingDummy;
    }

    // The nearest creature this one hears (within hearRange) or sees (within viewRange and viewAngle, any angle once alerted);
    // a player in ghost mode is neither.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers = true, bool includeTamed = true,
        bool includeEnemies = true, List<Character> onlyTargets = null)
    {
        Character self = me != null ? me.GetComponent<Character>() : null;
        Character closest = null;
        float best = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == self || other.IsDead()) continue;
            if (onlyTargets != null && onlyTargets.Count > 0 && !onlyTargets.Contains(other)) continue;
            if (!includePlayers && other.IsPlayer()) continue;
            if (other is Player ghost && ghost.InGhostMode()) continue;
            if (!includeTamed && other.IsTamed()) continue;
            if (self != null)
            {
                bool enemy = IsEnemy(self, other);
                if (includeEnemies ? !enemy : enemy) continue;
                if (enemy && passiveAggresive && other.GetFaction() == Character.Faction.Players) continue;
            }
            float distance = Vector3.Distance(other.transform.position, me.position);
            if (distance >= best) continue;
            bool heard = distance <= hearRange;
            bool seen = false;
            if (!heard && distance <= viewRange)
            {
                Vector3 dir = other.GetCenterPoint() - eyePoint;
                seen = alerted || Vector3.Angle(me.forward, dir) <= viewAngle / 2f;
            }
            if (!heard && !seen) continue;
            closest = other;
            best = distance;
        }
        return closest;
    }
}
