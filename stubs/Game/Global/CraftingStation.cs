// Stand-in for the game's CraftingStation: a workbench or forge with a level, a build range and the fire and roof it may need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each station adds itself to a shared static list on Awake and leaves it on destroy, and the
/// static finders search that list by name and distance. Update refreshes m_haveFire from any
/// burning or heat area within 2 units. GetLevel counts one level for each distinct extension
/// prefab within that extension's reach.
/// </summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public EffectList m_craftItemEffects = new EffectList();

    public ZNetView m_nview;
    public bool m_haveFire;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allStations.Contains(this)) s_allStations.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    // Whether a fire burns under it, kept up to date for what reads it.
    protected virtual void Update()
    {
        m_haveFire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning | EffectArea.Type.Heat, 2f) != null;
    }

    public static List<CraftingStation> GetAllStations()
    {
        s_allStations.RemoveAll(s => s == null);
        return s_allStations;
    }

    // A station of that name whose build range reaches the point, or null.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in GetAllStations())
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild) return station;
        }
        return null;
    }

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation station in GetAllStations())
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < range) stations.Add(station);
        }
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation closest = null;
        float best = range;
        foreach (CraftingStation station in GetAllStations())
        {
            float distance = Vector3.Distance(station.transform.position, point);
            if (station.m_name == name && distance < best)
            {
                closest = station;
                best = distance;
            }
        }
        return closest;
    }

    // The station's level: 1 and one more for each kind of extension for it standing within the extension's reach.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (!checkExtensions) return level;
        m_attachedExtensions.Clear();
        var kinds = new HashSet<string>();
        foreach (StationExtension extension in FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
        {
            if (extension.m_craftingStation == null || extension.m_craftingStation.m_name != m_name) continue;
            if (Vector3.Distance(extension.transform.position, transform.position) > extension.m_maxStationDistance) continue;
            m_attachedExtensions.Add(extension);
            if (kinds.Add(Utils.GetPrefabName(extension.gameObject))) level++;
        }
        return level;
    }

    /// <summary>
    /// This stub ignores the player, the message flag and m_craftRequireRoof, and tests for fire
    /// only. The game's station also needs a roof over it and shows a message when it can't be
    /// used.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        return !m_craftRequireFire || m_haveFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning | EffectArea.Type.Heat, 2f) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = user as Player;
        return player != null && CheckUsable(player, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
