// Stand-in for the game's ZNetView: ties an object to its ZDO, claims ownership and takes routed calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;

    /// <summary>Set by <see cref="ZNetScene"/> while it builds an object from a ZDO it already has: the new view takes that one.</summary>
    internal static ZDO m_loadingZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_loadingZDO != null)
        {
            m_zdo = m_loadingZDO;
            m_loadingZDO = null;
            ZNetScene.instance?.AddInstance(m_zdo, this);
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        // m_type and m_syncInitialScale are never applied to the new ZDO in this stub, unlike the
        // game, which stores the object type on the ZDO and, when the flag is set, its starting
        // scale.
        m_zdo.SetDistant(m_distant);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    /// <summary>The owner keeps the ZDO where the object is (what the game's transform sync does for moving objects).</summary>
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsValid() || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        if (m_zdo.GetRotation() != transform.rotation) m_zdo.SetRotation(transform.rotation);
    }


    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>
    /// Registering a name twice silently replaces the earlier handler in this stub, unlike the
    /// game, which adds to its method table and throws on a duplicate name.
    /// </summary>
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the method on the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out Delegate f))
            ZRpcArgs.Call(f, data.m_senderPeerID, data.m_parameters);
    }
}
