// Stand-in for the game's ZNet: the network of one machine that is the server, with the world's name and its clock.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private static long s_uid;
    private static ConnectionStatus s_connectionStatus = ConnectionStatus.None;

    private bool m_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private double m_netTime;
    private World m_world;
    private string m_worldName = "";

    /// <summary>The world this network serves; set when a world is loaded (see <see cref="WorldLoader"/>).</summary>
    internal World World
    {
        get => m_world;
        set
        {
            m_world = value;
            m_worldName = value?.m_name ?? "";
        }
    }

    private void Awake()
    {
        instance = this;
        if (s_uid == 0L) s_uid = Utils.GenerateUID();
        s_connectionStatus = ConnectionStatus.Connected;
        new ZRoutedRpc(m_isServer).SetUID(s_uid);
        new ZDOMan(s_uid);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        // What the connected computers sent comes in.
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc?.Update(Time.deltaTime);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        s_connectionStatus = ConnectionStatus.None;
    }

    /// <summary>This computer's id: the session id its objects are owned under.</summary>
    public static long GetUID() => ZDOMan.instance != null ? ZDOMan.GetSessionID() : s_uid;

    public static bool IsValid() => instance != null;

    public static ConnectionStatus GetConnectionStatus() => s_connectionStatus;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => false;

    public string GetWorldName() => m_worldName;

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The world's clock as a date: net seconds after the start of the calendar.</summary>
    public DateTime GetTime() => new DateTime(0L).AddSeconds(m_netTime);

    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    /// <summary>This machine is the server, so it has no server peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetPeer GetServerPeer() => m_isServer ? null : (m_peers.Count > 0 ? m_peers[0] : null);

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null) return;
        m_peers.Remove(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.m_socket?.Close();
    }

    /// <summary>The local player and every connected peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            list.Add(new PlayerInfo
            {
                m_name = local.GetPlayerName(),
                m_host = "",
                m_characterID = local.GetZDOID(),
                m_publicPosition = true,
                m_position = local.transform.position
            });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            list.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_host = peer.m_socket?.GetHostName() ?? "",
                m_characterID = peer.m_characterID,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_refPos
            });
        }
        return list;
    }

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>The local player is always the host here.</summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer;

    /// <summary>Nothing is written to disk: the world lives for the run.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { }

    private bool IsPasswordDialogShowing() => false;

    private void OnPasswordEntered(string pwd) { }
}
