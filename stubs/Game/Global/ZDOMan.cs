// Stand-in for the game's ZDOMan: the store of every networked object's ZDO, by id and by prefab.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long m_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private uint m_nextUid = 1u;
    private float m_statTimer;
    private int m_zdosSent;
    private int m_zdosRecv;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    /// <summary>All ZDOs of a prefab; the whole store is scanned in one call, so it is always complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index++;
        return true;
    }

    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    /// <summary>
    /// A computer that left: the objects it owned that aren't kept with the world (its character) go with it; the others
    /// it owned are nobody's now (the scene takes them again where they lie in the player's area).
    /// </summary>
    public void RemovePeer(ZNetPeer peer)
    {
        if (peer == null || !m_peers.Remove(peer)) return;
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            if (zdo.Persistent) zdo.SetOwner(0L);
            else DestroyZDO(zdo);
        }
    }

    /// <summary>ZDOs go nowhere on one machine; a forced send is counted only.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) => m_zdosSent++;

    public void ForceSendZDO(ZDOID id) => m_zdosSent++;

    public int GetSentZDOs() => m_zdosSent;

    public int GetRecvZDOs() => m_zdosRecv;

    internal IEnumerable<ZDO> All => m_objectsByID.Values;
}
