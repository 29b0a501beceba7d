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

    /// <summary>How far round the player (five zones of 64 m) objects are kept loaded.</summary>
    private const float ActiveDistance = 64f * 5f;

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
    /// Each frame: an object whose ZDO is gone is removed; one that is now out of the player's active area is unloaded
    /// (its ZDO stays, and this machine gives up owning it); and a ZDO in the active area that has no object (one another
    /// computer made, or one whose object was unloaded) gets its object built from its prefab, this machine taking it
    /// when nobody owns it. A loaded object nobody owns (its owner left, or gave it up) is taken by this machine.
    /// </summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        Vector3 refPoint = RefPoint;
        List<ZDO> gone = null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (!pair.Key.IsValid() || !InActiveArea(pair.Key.GetPosition(), refPoint)) (gone ??= new List<ZDO>()).Add(pair.Key);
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
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        List<ZDO> unbuilt = null;
        foreach (ZDO zdo in ZDOMan.instance.All)
            if (!m_instances.ContainsKey(zdo) && InActiveArea(zdo.GetPosition(), refPoint)) (unbuilt ??= new List<ZDO>()).Add(zdo);
        if (unbuilt != null)
            foreach (ZDO zdo in unbuilt) CreateObject(zdo);
    }

    /// <summary>Where the area kept loaded is centred: the local player.</summary>
    private static Vector3 RefPoint => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || !prefab.activeSelf || prefab.GetComponent<ZNetView>() == null) return;
        if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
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
    public bool IsAreaReady(Vector3 point) => InActiveArea(point, RefPoint);

    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, RefPoint);

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return Mathf.Abs(point.x - refPoint.x) <= ActiveDistance && Mathf.Abs(point.z - refPoint.z) <= ActiveDistance;
    }

    internal IEnumerable<ZNetView> Instances => m_instances.Values;
}
