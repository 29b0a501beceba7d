// Stand-in for the game's ZRoutedRpc: calls routed by peer id (and object id), on one machine dispatched to the
// handlers registered here or on the target object's ZNetView; other peers (if any were added) get the call over
// their ZRpc.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private readonly bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc?.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpcArgs.Write(data.m_parameters, parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            // As when the call comes in over the network, a failing handler is logged, not thrown at the caller.
            try
            {
                HandleRoutedRPC(data);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogError("Routed call " + methodName + " failed: " + e.InnerException);
            }
            data.m_parameters.SetPos(0);
        }
        if (targetPeerID != m_id) RouteRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => m_server ? m_id : (m_peers.Count > 0 ? m_peers[0].m_uid : 0L);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_uid == rpcData.m_senderPeerID) continue;
            // On a client this sends only to a peer whose id is the target, so a call meant for
            // another client is not handed to the server to pass on. The game's ZRoutedRpc on a
            // client sends every routed call to its peers, and the server forwards it.
            if (rpcData.m_targetPeerID == Everybody || rpcData.m_targetPeerID == peer.m_uid)
                peer.m_rpc?.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Delegate f))
                ZRpcArgs.Call(f, data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null) return;
        ZNetView view = ZNetScene.instance?.FindInstance(zdo);
        view?.HandleRoutedRPC(data);
    }
}
