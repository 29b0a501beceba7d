// Stand-in for the game's ZNetScene: the networked prefabs by name and hash, and the live object of each ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>How many zones round a player's own zone are run by his machine (his zone and the 8 round it).</summary>
    private const int ActiveArea = 1;

    /// <summary>How many zones round the player's own zone objects are kept loaded: the active area and two zones beyond it.</summary>
    private const int LoadedArea = ActiveArea + 2;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) Name(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) Name(prefab);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Each frame: an object whose ZDO is gone is removed; one that is now out of the player's loaded area is unloaded
    /// (its ZDO stays, and this machine gives up owning it); a loaded one this machine owns outside every player's active
    /// area is given up, and one nobody owns (its owner left, or gave it up) inside the player's active area is taken; and a ZDO in the loaded area that
    /// has no object (one another computer made, or one whose object was unloaded) gets its object built from its prefab.
    /// </summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        Vector3 refPoint = RefPoint;
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (!pair.Key.IsValid() || !InArea(pair.Key.GetPosition(), refPoint, LoadedArea)) (gone ??= new List<ZDO>()).Add(pair.Key);
        if (gone != null)
        {
            foreach (ZDO zdo in gone)
            {
                ZNetView view = m_instances[zdo];
                m_instances.Remove(zdo);
                if (zdo.IsValid() && zdo.IsOwner()) zdo.SetOwner(0L);
                if (!view) continue;
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        foreach (ZDO zdo in m_instances.Keys)
        {
            Vector3 at = zdo.GetPosition();
            if (zdo.IsOwner()) { if (!InActiveArea(at, refPoint) && !InPeersArea(at)) zdo.SetOwner(0L); }
            else if (!zdo.HasOwner() && InActiveArea(at, refPoint)) zdo.SetOwner(ZDOMan.GetSessionID());
        }
        List<ZDO> unbuilt = null;
        foreach (ZDO zdo in ZDOMan.instance.All)
            if (!m_instances.ContainsKey(zdo) && InArea(zdo.GetPosition(), refPoint, LoadedArea)) (unbuilt ??= new List<ZDO>()).Add(zdo);
        if (unbuilt != null)
            foreach (ZDO zdo in unbuilt) CreateObject(zdo);
    }

    /// <summary>Whether the point lies in a connected peer's active area.</summary>
    private static bool InPeersArea(Vector3 at)
    {
        if (ZNet.instance == null) return false;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer != null && peer.IsReady() && InActiveArea(at, peer.GetRefPos())) return true;
        return false;
    }

    /// <summary>Where the area kept loaded is centred: the local player.</summary>
    private static Vector3 RefPoint => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || !prefab.activeSelf || prefab.GetComponent<ZNetView>() == null) return;
        if (!zdo.HasOwner() && InActiveArea(zdo.GetPosition(), RefPoint)) zdo.SetOwner(ZDOMan.GetSessionID());
        ZNetView.m_loadingZDO = zdo;
        try
        {
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_loadingZDO = null;
        }
    }

    private void Name(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the lists after Awake are found (and named) here.
        foreach (GameObject p in m_prefabs)
        {
            if (p != null && p.name.GetStableHashCode() == hash)
            {
                Name(p);
                return p;
            }
        }
        foreach (GameObject p in m_nonNetViewPrefabs)
        {
            if (p != null && p.name.GetStableHashCode() == hash)
            {
                Name(p);
                return p;
            }
        }
        return null;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys the object and, where this machine owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>Whether the objects at that point are loaded: it lies in the player's active area.</summary>
    public bool IsAreaReady(Vector3 point) => InArea(point, RefPoint, LoadedArea);

    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, RefPoint);

    /// <summary>Whether the point lies in the active area round refPoint: its zone and the 8 round it.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InArea(point, refPoint, ActiveArea);

    private static bool InArea(Vector3 point, Vector3 refPoint, int zones)
    {
        Vector2s zone = ZoneSystem.GetZone(point), refZone = ZoneSystem.GetZone(refPoint);
        return Mathf.Abs(zone.x - refZone.x) <= zones && Mathf.Abs(zone.y - refZone.y) <= zones;
    }

    internal IEnumerable<ZNetView> Instances => m_instances.Values;
}
