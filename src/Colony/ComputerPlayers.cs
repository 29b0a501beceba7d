/*
 * The world's host keeps a list of which player is at which computer: itself and every peer that
 * has said who plays there. Each time the list changes it is sent to every computer, so a far
 * player's computer can tell whose a request is though that player's character isn't loaded
 * there. Computers other than the host take the list from the host's computer only. A Harmony postfix on
 * Game.Start clears the list and registers the handler on that world's routed calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    /// <summary>The host's list of who is at which computer, kept here and on every other computer.</summary>
    internal sealed class ComputerPlayers : MonoBehaviour
    {
        internal const string RpcList = "vc_ComputerPlayers";
        // How often the host looks at who is connected, in real seconds.
        private const float LookSeconds = 2f;

        /// <summary>The list: on the host, as it last found it; elsewhere, as the host last sent it.</summary>
        internal static readonly ComputerPlayerMap Known = new ComputerPlayerMap();

        private float _next;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            _next -= Time.unscaledDeltaTime;
            if (_next > 0f) return;
            _next = LookSeconds;
            var computers = new List<long>();
            var players = new List<long>();
            // The host's own computer and player first, then each peer that has named its player.
            if (Player.m_localPlayer != null)
            {
                computers.Add(ZNet.GetUID());
                players.Add(Player.m_localPlayer.GetPlayerID());
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_playerID == 0) continue;
                computers.Add(peer.m_uid);
                players.Add(peer.m_playerID);
            }
            if (!Known.Replace(computers, players)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcList, Write(Known));
        }

        /// <summary>The list written as a count and then the pairs, computer before player.</summary>
        internal static ZPackage Write(ComputerPlayerMap map)
        {
            var computers = new List<long>();
            var players = new List<long>();
            map.CopyTo(computers, players);
            var package = new ZPackage();
            package.Write(computers.Count);
            for (int i = 0; i < computers.Count; i++)
            {
                package.Write(computers[i]);
                package.Write(players[i]);
            }
            return package;
        }

        /// <summary>Reads a list the host sent into a map, whole; false when it couldn't be read.</summary>
        internal static bool Read(ZPackage package, ComputerPlayerMap map)
        {
            if (package == null || map == null) return false;
            int count = package.ReadInt();
            if (count < 0) return false;
            var computers = new List<long>(count);
            var players = new List<long>(count);
            for (int i = 0; i < count; i++)
            {
                computers.Add(package.ReadLong());
                players.Add(package.ReadLong());
            }
            map.Replace(computers, players);
            return true;
        }

        // A computer other than the host takes the list from the host only; the host keeps its own.
        private static void OnList(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer host = ZNet.instance.GetServerPeer();
            if (host == null || host.m_uid != sender) return;
            try { Read(package, Known); }
            catch (System.Exception e) { Log.Warn("vc_ComputerPlayers: the host's list couldn't be read (" + e.GetType().Name + ": " + e.Message + ")"); }
        }

        /// <summary>A postfix on Game.Start: every world begins with an empty list and the handler registered.</summary>
        [HarmonyPatch]
        private static class RegisterRpc
        {
            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void Register()
            {
                Known.Replace(null, null);
                ZRoutedRpc.instance?.Register<ZPackage>(RpcList, OnList);
            }
        }
    }
}
