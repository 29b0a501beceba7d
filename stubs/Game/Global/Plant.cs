// Stand-in for the game's Plant: a sapling or crop that grows into one of its grown prefabs after its grow time,
// when healthy (right biome, room to grow).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The owner stamps a planting time into the ZDO, and Update grows the plant once it is healthy and
/// older than its rolled grow time.
/// </summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NoSpace,
        WrongBiome,
        NotCultivated,
        NoAttachPiece,
        TooHot,
        TooCold
    }

    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public string m_name = "Plant";
    public string m_seed = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    private ZNetView m_nview;
    private Status m_status;
    private float m_growTimeThis;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_growTimeThis = Random.Range(m_growTime, Mathf.Max(m_growTime, m_growTimeMax));
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_plantTime) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        UpdateHealth(TimeSincePlanted());
        if (m_status == Status.Healthy && TimeSincePlanted() > m_growTimeThis) Grow();
    }

    private double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(s_plantTime, ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new System.DateTime(planted)).TotalSeconds;
    }

    public Status GetStatus() => m_status;

    /// <summary>Checks the biome under the plant.</summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        // Only the biome is checked and the time argument is unused, so only Healthy and
        // WrongBiome occur; the game also checks space, ground, heat and cold.
        if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(transform.position) & m_biome) == 0)
            m_status = Status.WrongBiome;
        else
            m_status = Status.Healthy;
    }

    /// <summary>Replaces the plant with one of its grown prefabs; the new object, or null when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Object.Instantiate(prefab, transform.position, transform.rotation);
        DestructibleDrops.Remove(gameObject);
        return grown;
    }

    public string GetHoverText() => m_name;

    public string GetHoverName() => m_name;
}
