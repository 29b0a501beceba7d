// Stand-in for the game's Pathfinding: walking paths for each agent type over the walking map (WalkingGrid): round
// solid pieces, trees and rocks, through doorways whose doors stand open, on land.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        None,
        Humanoid,
        TrollSize,
        HugeSize,
        HorseSize,
        HumanoidNoSwim,
        HumanoidAvoidWater,
        Fish,
        HumanoidBig,
        BigFish,
        GoblinBruteSize,
        HumanoidBigNoSwim,
        Abomination,
        SeekerQueen
    }

    private class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build = new NavMeshBuildSettings();
        public int m_areaMask = -1;
    }

    private class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links1 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links2 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
    }

    public static Pathfinding instance;

    public float m_tileSize = 64f;

    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    private readonly List<Bounds> m_queuedAreas = new List<Bounds>();
    private readonly Queue<NavMeshTile> m_edgeBuildQueue = new Queue<NavMeshTile>();
    private readonly List<NavMeshLinkInstance> m_linkRemoveQueue = new List<NavMeshLinkInstance>();
    private readonly List<object> m_tileRemoveQueue = new List<object>();
    private object m_buildOperation;
    private NavMeshTile m_buildTile;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings))
        {
            settings = new AgentSettings { m_agentType = agentType };
            settings.m_build.agentTypeID = (int)agentType;
            settings.m_build.agentRadius = WalkingGrid.RadiusOf(agentType);
            m_agentSettings[agentType] = settings;
        }
        return settings;
    }

    private Vector3Int GetTile(Vector3 point, AgentType agentType)
    {
        int x = Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize);
        int z = Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize);
        return new Vector3Int(x, z, (int)agentType);
    }

    /// <summary>
    /// The way from start to goal round what stands in it: its corners, from the start to the goal (or the walkable
    /// point nearest it). When the goal can't be reached the way ends where it comes nearest, and the answer is false
    /// only when a full path was required.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        return WalkingGrid.Path(from, to, GetSettings(agentType).m_build.agentRadius, requireFullPath, path);
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => GetPath(from, to, null, agentType, true, true, true);

    /// <summary>The nearest walkable point within the range of the centre (the centre itself, on its floor, when walkable).</summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        return WalkingGrid.ValidPoint(center, range, GetSettings(agentType).m_build.agentRadius, out point);
    }
}
