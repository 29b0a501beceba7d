// Stand-in for the game's ZoneSystem: the world's zones (all loaded), ground heights from the world generator,
// global keys, and the registered locations (the start first).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    private float m_generateLocationsProgress;
    private readonly Dictionary<string, string> m_globalKeyValues = new Dictionary<string, string>();

    private bool LocationsGenerated { get; set; }

    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public Heightmap.Biome m_biome;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + 32f) / 64f);
        int y = Mathf.FloorToInt((point.z + 32f) / 64f);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);

    /// <summary>
    /// Every zone counts as loaded in this stub. The game answers from the zones it has actually
    /// loaded around the players.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public bool IsZoneLoaded(Vector2s zone) => true;

    /// <summary>The terrain's height under the point (from the world generator, with the zone's terrain edits).</summary>
    public float GetGroundHeight(Vector3 p)
    {
        // The height comes from the world generator plus terrain edits, not from a ray cast down
        // onto loaded terrain as in the game. So a height is given even where no terrain is
        // loaded.
        float height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        TerrainComp edits = TerrainComp.FindTerrainCompiler(p);
        if (edits != null && edits.TryGetDelta(p, out float delta)) height += delta;
        return height;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        // This always returns true in this stub. The game's version returns false when its ray
        // hits no terrain.
        return true;
    }

    private static int s_solidRayMask;

    /// <summary>The highest solid surface under the point: what a ray from above hits first (of the solid layers, no
    /// trigger), or the ground.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        if (s_solidRayMask == 0) s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var from = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f, s_solidRayMask, QueryTriggerInteraction.Ignore)
            && hit.point.y > height)
            height = hit.point.y;
        return true;
    }

    public float GetSolidHeight(Vector3 p)
    {
        GetSolidHeight(p, out float height);
        return height;
    }

    // Global keys: "name" or "name value", kept lower case.
    public void SetGlobalKey(string name)
    {
        string[] parts = name.Split(new[] { ' ' }, 2);
        m_globalKeyValues[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : "";
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void SetGlobalKey(GlobalKeys key, float value)
    {
        m_globalKeyValues[key.ToString().ToLowerInvariant()] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public void SetGlobalKey(string name, float value)
    {
        m_globalKeyValues[name.ToLowerInvariant()] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool GetGlobalKey(string name) => m_globalKeyValues.ContainsKey(name.Split(' ')[0].ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name, out string value) => m_globalKeyValues.TryGetValue(name.ToLowerInvariant(), out value);

    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return GetGlobalKey(key, out string text) && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public void RemoveGlobalKey(string name) => m_globalKeyValues.Remove(name.Split(' ')[0].ToLowerInvariant());

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeyValues.Keys);

    /// <summary>The game's world rates read again from their keys (a rate without its key is 1).</summary>
    public void UpdateWorldRates()
    {
        Game.m_durabilityRate = GetGlobalKey(GlobalKeys.DurabilityRate, out float durability) ? durability : 1f;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var kv in m_locationIcons)
        {
            if (kv.Value == name)
            {
                pos = kv.Key;
                return true;
            }
        }
        foreach (LocationInstance loc in m_locationInstances.Values)
        {
            if (loc.m_location != null && loc.m_location.m_prefabName == name)
            {
                pos = loc.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    private ZoneLocation GetLocation(string name)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.m_prefabName == name) return location;
        return null;
    }

    private void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        if (location.m_iconAlways || location.m_iconPlaced) m_locationIcons[pos] = location.m_prefabName;
    }

    /// <summary>Places the locations once a world is loaded: the start at the middle, on the ground.</summary>
    internal void GenerateLocationsIfNeeded()
    {
        if (LocationsGenerated) return;
        PlaceLocations();
        m_generateLocationsProgress = 1f;
        LocationsGenerated = true;
    }

    private void PlaceLocations()
    {
        // Only the start location is placed. The game spreads each location's quantity over the
        // whole world.
        ZoneLocation start = GetLocation(Game.instance != null ? Game.instance.m_StartLocation : "StartTemple");
        if (start != null) RegisterLocation(start, new Vector3(0f, GetGroundHeight(Vector3.zero), 0f), true);
    }

    /// <summary>No vegetation is grown: the world's plants are what is spawned into it.</summary>
    private void PlaceVegetation() { }
}
