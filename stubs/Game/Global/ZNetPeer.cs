// Stand-in for the game's ZNetPeer: another machine connected to this one (its socket, RPC, ids and position).
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public long m_playerID;
    public string m_playfabId = "";
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;
}
