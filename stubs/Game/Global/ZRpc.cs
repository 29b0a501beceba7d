// Stand-in for the game's ZRpc: named calls over one socket, arguments packed into a ZPackage.
using System;
using System.Collections.Generic;

public class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private int m_sentData;
    private int m_recvData;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        ZRpcArgs.Write(pkg, parameters);
        m_sentData += pkg.Size();
        m_socket.Send(pkg);
    }

    /// <summary>Dispatches every package that has come in on the socket.</summary>
    public void Update(float dt)
    {
        // The dt argument is ignored. This stub sends no pings and never drops a connection that
        // times out, both of which the game's ZRpc does in its update.
        if (m_socket == null) return;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            m_recvData += pkg.Size();
            int hash = pkg.ReadInt();
            if (m_functions.TryGetValue(hash, out Delegate f)) ZRpcArgs.Call(f, this, pkg);
        }
    }

    public void Dispose() => m_socket?.Dispose();
}
