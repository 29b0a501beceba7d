// Stand-in for the game's Heightmap: the terrain of one 64 m zone, made when first asked for in a loaded world: its biome (from the world generator), the ground paint (cultivated, dirt, paved) per metre, and its terrain-edit compiler.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 0x10,
        AshLands = 0x20,
        DeepNorth = 0x40,
        Ocean = 0x100,
        Mistlands = 0x200,
        All = 0x37F
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public GameObject m_terrainCompilerPrefab;

    // The paint of each metre of the zone that was painted.
    private readonly Dictionary<long, TerrainModifier.PaintType> m_paint = new Dictionary<long, TerrainModifier.PaintType>();
    private static GameObject s_compilerPrefab;

    protected virtual void Awake()
    {
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
        if (m_terrainCompilerPrefab == null)
        {
            if (s_compilerPrefab == null)
            {
                s_compilerPrefab = new GameObject("_TerrainCompiler");
                s_compilerPrefab.SetActive(false);
            }
            m_terrainCompilerPrefab = s_compilerPrefab;
        }
    }

    protected virtual void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public bool IsDistantLod => m_isDistantLod;

    public static List<Heightmap> GetAllHeightmaps()
    {
        s_heightmaps.RemoveAll(h => h == null);
        return s_heightmaps;
    }

    // The heightmap of the zone the point is in; in a loaded world it is made the first time it is asked for.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (ZoneSystem.instance == null) return null;
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Heightmap heightmap in GetAllHeightmaps())
        {
            if (!heightmap.m_isDistantLod && ZoneSystem.GetZone(heightmap.transform.position) == zone) return heightmap;
        }
        var go = new GameObject("Terrain");
        go.transform.position = ZoneSystem.GetZonePos(zone);
        return go.AddComponent<Heightmap>();
    }

    // The heightmaps of the zones within radius of the point (made where missing), added to the list.
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        if (ZoneSystem.instance == null) return;
        int reach = Mathf.CeilToInt(radius / 64f);
        Vector2s center = ZoneSystem.GetZone(point);
        for (int dy = -reach; dy <= reach; dy++)
        {
            for (int dx = -reach; dx <= reach; dx++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(new Vector2s(center.x + dx, center.y + dy));
                if (Mathf.Abs(zonePos.x - point.x) > radius + 32f || Mathf.Abs(zonePos.z - point.z) > radius + 32f) continue;
                Heightmap heightmap = FindHeightmap(zonePos);
                if (heightmap != null && !heightmaps.Contains(heightmap)) heightmaps.Add(heightmap);
            }
        }
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.GetBiome(point) : (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows);
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) : Biome.Meadows;
    }

    public bool GetHeight(Vector3 point, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f;
        return true;
    }

    private static long Key(Vector3 point)
    {
        long x = Mathf.RoundToInt(point.x);
        long z = Mathf.RoundToInt(point.z);
        return (x << 32) ^ (z & 0xffffffffL);
    }

    // Paints the metres within radius of the point (Reset takes the paint off).
    public void PaintCircle(Vector3 center, float radius, TerrainModifier.PaintType type)
    {
        int r = Mathf.CeilToInt(radius);
        for (int dz = -r; dz <= r; dz++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                var p = new Vector3(Mathf.Round(center.x) + dx, 0f, Mathf.Round(center.z) + dz);
                if (Utils.DistanceXZ(p, center) > radius) continue;
                Heightmap owner = ZoneSystem.GetZone(p) == ZoneSystem.GetZone(transform.position) ? this : FindHeightmap(p);
                if (owner == null) continue;
                if (type == TerrainModifier.PaintType.Reset || type == TerrainModifier.PaintType.ClearVegetation) owner.m_paint.Remove(Key(p));
                else owner.m_paint[Key(p)] = type;
            }
        }
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        return m_paint.TryGetValue(Key(worldPos), out TerrainModifier.PaintType type) && type == TerrainModifier.PaintType.Cultivate;
    }

    public bool IsPaved(Vector3 worldPos)
    {
        return m_paint.TryGetValue(Key(worldPos), out TerrainModifier.PaintType type) && type == TerrainModifier.PaintType.Paved;
    }

    // The zone's terrain-edit compiler, made (centred on the zone) when there is none yet.
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) return comp;
        var go = new GameObject(m_terrainCompilerPrefab != null ? m_terrainCompilerPrefab.name : "_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }
}
