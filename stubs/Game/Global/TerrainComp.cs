// Stand-in for the game's TerrainComp: a zone's terrain edits, a height change (level and smooth) per vertex of its
// grid (one vertex a metre), changed by terrain operations and read back by the zone system's ground height.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    /// <summary>How many operations have changed the terrain (the walking map reads the ground again after one).</summary>
    internal static int s_edits;

    private int m_width = 64;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private ZNetView m_nview;

    private void Awake()
    {
        int count = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count];
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The compiler of the zone the point is in, if one has been made.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp comp in s_instances)
            if (comp != null && ZoneSystem.GetZone(comp.transform.position) == zone) return comp;
        return null;
    }

    private bool Index(Vector3 p, out int index)
    {
        int x = Mathf.RoundToInt(p.x - transform.position.x + m_width / 2f);
        int z = Mathf.RoundToInt(p.z - transform.position.z + m_width / 2f);
        index = z * (m_width + 1) + x;
        return x >= 0 && x <= m_width && z >= 0 && z <= m_width;
    }

    /// <summary>The edit's height change at the point (0 where never changed).</summary>
    internal bool TryGetDelta(Vector3 p, out float delta)
    {
        delta = 0f;
        if (!Index(p, out int i) || !m_modifiedHeight[i]) return false;
        delta = m_levelDelta[i] + m_smoothDelta[i];
        return true;
    }

    /// <summary>Levels, raises or smooths the vertices within the operation's radius.</summary>
    internal void ApplyOperation(TerrainOp op)
    {
        s_edits++;
        TerrainOp.Settings s = op.m_settings;
        Vector3 centre = op.transform.position;
        float radius = s.GetRadius();
        for (int z = 0; z <= m_width; z++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                var vertex = new Vector3(transform.position.x - m_width / 2f + x, 0f, transform.position.z - m_width / 2f + z);
                float distance = s.m_square
                    ? Mathf.Max(Mathf.Abs(vertex.x - centre.x), Mathf.Abs(vertex.z - centre.z))
                    : Utils.DistanceXZ(vertex, centre);
                if (distance > radius) continue;
                int i = z * (m_width + 1) + x;
                float baseHeight = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(vertex.x, vertex.z) : 0f;
                if (s.m_level && distance <= s.m_levelRadius)
                {
                    m_levelDelta[i] = centre.y + s.m_levelOffset - baseHeight;
                    m_smoothDelta[i] = 0f;
                    m_modifiedHeight[i] = true;
                }
                if (s.m_raise && distance <= s.m_raiseRadius)
                {
                    m_levelDelta[i] += s.m_raiseDelta;
                    m_modifiedHeight[i] = true;
                }
                if (s.m_smooth && distance <= s.m_smoothRadius)
                {
                    float now = baseHeight + m_levelDelta[i] + m_smoothDelta[i];
                    float target = centre.y + s.m_levelOffset;
                    m_smoothDelta[i] += (target - now) * Mathf.Clamp01(s.m_smoothPower / 10f);
                    m_modifiedHeight[i] = true;
                }
            }
        }
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().DataRevision++;
    }
}
