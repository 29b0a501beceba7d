/*
 * Runs a simulated client inside the host process. A pair of loopback sockets carries the routed
 * RPC traffic a real client would exchange, and a ZNetPeer added to ZNet, ZDOMan and ZRoutedRpc
 * makes the host count it as a connected computer. While AsPeer runs an action, the host's session
 * id, routed id, server flag and local player are swapped for the peer's, and Harmony prefixes
 * send routed RPCs and server lookups through the peer's socket, so they arrive as from a remote
 * client. Routed RPCs reaching the peer are counted, stored and, when it should, handled as the
 * peer. A static Pump ticks every peer each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace VikingColonies.DevTools.Peers
{
    // A fake player that plays against the server the way a real client does: through the same
    // ZRoutedRpc packages, the same owner checks. For race and two-player checks in one process.
    //
    // Join makes one and Leave removes it. AsPeer makes it the sender of what is done inside,
    // Send invokes one RPC as it. Answer lets it answer the RPCs named; Refuse makes it ignore
    // them; it always answers for the ZDOs it owns.
    internal sealed class VirtualPeer
    {
        /// <summary>
        /// Non-null only while an AsPeer action runs; the Harmony prefixes test it to choose
        /// between passing through and acting for this peer.
        /// </summary>
        internal static VirtualPeer Current { get; private set; }
        public string Name { get; }
        public long Uid { get; }
        public long PlayerId { get; }
        public ZNetPeer NetPeer { get; private set; }
        public ZDO Character { get; private set; }

        /// <summary>
        /// Output sink for every message here; it can be replaced, and defaults to the Unity log.
        /// </summary>
        public static Action<string> Say = Debug.Log;

        /// <summary>
        /// Every peer that has joined and not left: Leave removes one, and Pump empties the list
        /// when the world is gone.
        /// </summary>
        private static readonly List<VirtualPeer> s_peers = new List<VirtualPeer>();
        /// <summary>
        /// Made by the first Join and kept across scene loads, so peers keep ticking.
        /// </summary>
        private static GameObject s_pump;
        /// <summary>
        /// Set by the first Patch call, so the methods are patched once per process however many
        /// peers join.
        /// </summary>
        private static HarmonyLib.Harmony s_harmony;
        /// <summary>
        /// The host's ZRoutedRpc id, saved at the start of each act so ServerFromPeer can still
        /// name the host as the server while the real field holds the peer's uid.
        /// </summary>
        private static long s_hostRoutedId;

        // What the game is asked through. Looked up by name rather than compiled against.
        private static readonly FieldInfo s_netPeers = AccessTools.Field(typeof(ZNet), "m_peers");
        private static readonly FieldInfo s_sessionId = AccessTools.Field(typeof(ZDOMan), "m_sessionID");
        private static readonly FieldInfo s_routedId = AccessTools.Field(typeof(ZRoutedRpc), "m_id");
        private static readonly FieldInfo s_instances = AccessTools.Field(typeof(ZNetScene), "m_instances");

        // The host's own handling of a routed RPC.
        private static readonly MethodInfo s_handleRouted = AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC");
        /// <summary>
        /// The prefix RouteFromPeer replaces this during an act, so routed calls leave through the
        /// peer's socket instead.
        /// </summary>
        private static readonly MethodInfo s_routeRpc = AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC");
        private static readonly MethodInfo s_serverPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        /// <summary>
        /// Set to false during an act, so host code takes its client paths, and set back to true
        /// afterwards.
        /// </summary>
        private static readonly FieldInfo s_isServer = AccessTools.Field(typeof(ZNet), "m_isServer");
        private static readonly MethodInfo s_getServerPeer = AccessTools.Method(typeof(ZNet), "GetServerPeer");
        /// <summary>
        /// The ZDO's boolean local-ownership flag, which IsOwner reads; it is written directly so
        /// the flag follows whoever is acting.
        /// </summary>
        private static readonly MethodInfo s_ownerSetter = AccessTools.PropertySetter(typeof(ZDO), "Owner");
        /// <summary>
        /// Given a postfix that records every ZDO whose owner is written during an act.
        /// </summary>
        private static readonly MethodInfo s_setOwnerInternal = AccessTools.Method(typeof(ZDO), "SetOwnerInternal");

        /// <summary>
        /// The host's ZNetPeer for this peer is built on this end.
        /// </summary>
        private readonly LoopSocket _hostEnd;
        /// <summary>
        /// The peer's own end; _rpc wraps it, and Tick treats it closing as the peer leaving.
        /// </summary>
        private readonly LoopSocket _peerEnd;
        private readonly ZRpc _rpc;
        /// <summary>
        /// The server as this peer sees it, returned by GetServerPeer during an act; AsPeer fills
        /// in its uid and position each time.
        /// </summary>
        private readonly ZNetPeer _hostStandIn;

        /// <summary>
        /// Hashes of methods answered even when this peer doesn't own the target ZDO.
        /// </summary>
        private readonly HashSet<int> _answers = new HashSet<int>();
        /// <summary>
        /// Hashes always ignored, even for ZDOs this peer owns or methods in _answers.
        /// </summary>
        private readonly HashSet<int> _refused = new HashSet<int>();
        /// <summary>
        /// Used only to put readable names in the log.
        /// </summary>
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        /// <summary>
        /// Calls received per method hash, all targets together.
        /// </summary>
        private readonly Dictionary<int, int> _got = new Dictionary<int, int>();
        private readonly Dictionary<int, byte[]> _lastArgs = new Dictionary<int, byte[]>();
        /// <summary>
        /// Counts and last arguments are also kept per pair of method hash and target ZDO, so calls
        /// to one object can be told apart from calls to another.
        /// </summary>
        private readonly Dictionary<KeyValuePair<int, ZDOID>, int> _gotFrom = new Dictionary<KeyValuePair<int, ZDOID>, int>();
        private readonly Dictionary<KeyValuePair<int, ZDOID>, byte[]> _lastArgsFrom = new Dictionary<KeyValuePair<int, ZDOID>, byte[]>();

        private VirtualPeer(string name, long uid, long playerId)
        {
            Name = name;
            Uid = uid;
            PlayerId = playerId;
            LoopSocket.Pair(name, out _hostEnd, out _peerEnd);
            _rpc = new ZRpc(_peerEnd);
            // GetUninitializedObject skips the ZNetPeer constructor, so each field the game reads
            // from a server peer is filled in by hand below.
            _hostStandIn = (ZNetPeer)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ZNetPeer));
            _hostStandIn.m_socket = _peerEnd;
            _hostStandIn.m_rpc = _rpc;
            _hostStandIn.m_server = true;
            _hostStandIn.m_characterID = ZDOID.None;
            _hostStandIn.m_serverSyncedPlayerData = new Dictionary<string, string>();
            _hostStandIn.m_playerName = "";
            _hostStandIn.m_playfabId = "";
            // Routed RPCs the host sends to this peer arrive here once Tick pumps _rpc.
            _rpc.Register<ZPackage>("RoutedRPC", OnRouted);
        }

        public static IReadOnlyList<VirtualPeer> All => s_peers;

        /// <summary>
        /// Case-insensitive, so "bob" finds a peer named "Bob"; returns null when none matches.
        /// </summary>
        public static VirtualPeer Find(string name) => s_peers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        // for diagnostics
        public static string Missing()
        {
            var missing = new List<string>();
            if (s_netPeers == null)
            {
                missing.Add("ZNet.m_peers");
            }
            if (s_sessionId == null)
            {
                missing.Add("ZDOMan.m_sessionID");
            }
            if (s_routedId == null)
            {
                missing.Add("ZRoutedRpc.m_id");
            }
            if (s_instances == null)
            {
                missing.Add("ZNetScene.m_instances");
            }
            if (s_handleRouted == null)
            {
                missing.Add("ZRoutedRpc.HandleRoutedRPC");
            }
            if (s_routeRpc == null)
            {
                missing.Add("ZRoutedRpc.RouteRPC");
            }
            if (s_serverPeerId == null)
            {
                missing.Add("ZRoutedRpc.GetServerPeerID");
            }
            if (s_isServer == null)
            {
                missing.Add("ZNet.m_isServer");
            }
            if (s_getServerPeer == null)
            {
                missing.Add("ZNet.GetServerPeer");
            }
            if (s_ownerSetter == null)
            {
                missing.Add("ZDO.Owner");
            }
            if (s_setOwnerInternal == null)
            {
                missing.Add("ZDO.SetOwnerInternal");
            }
            return string.Join(", ", missing.ToArray());
        }

        /// <summary>
        /// The checks run in turn and only the first failure becomes the error; on any failure no
        /// peer is made and null is returned.
        /// </summary>
        public static VirtualPeer Join(string name, Vector3 at, out string error)
        {
            error = "";
            var missing = Missing();
            if (missing.Length > 0)
            {
                error = "the game has changed: " + missing + " not found";
            }
            else if (ZNet.instance == null || ZDOMan.instance == null || ZRoutedRpc.instance == null || ZNetScene.instance == null)
            {
                error = "no world";
            }
            else if (!ZNet.instance.IsServer())
            {
                error = "this game isn't the server";
            }
            else if (Current != null)
            {
                error = "not while acting as " + Current.Name;
            }
            else if (Find(name) != null)
            {
                error = name + " is already here";
            }
            if (error.Length > 0)
            {
                return null;
            }
            var prefab = ZNetScene.instance.GetPrefab("Player");
            var nview = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (nview == null)
            {
                error = "no Player prefab";
                return null;
            }
            // Installed before any peer exists, so the first act already finds the prefixes in
            // place.
            Patch();
            // The computer uid is unique among the host and the other peers; the player id is a
            // separate generated value.
            var peer = new VirtualPeer(name, NewUid(), global::Utils.GenerateUID());
            // A Player ZDO made by hand without spawning the prefab: it isn't persistent, so it
            // isn't saved with the world, and its owner is the peer's uid, so the host treats it
            // as the peer's character.
            var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.name.GetStableHashCode());
            zdo.SetPrefab(prefab.name.GetStableHashCode());
            zdo.Persistent = false;
            zdo.SetDistant(nview.m_distant);
            zdo.SetType(nview.m_type);
            zdo.Set(ZDOVars.s_playerID, peer.PlayerId);
            zdo.Set(ZDOVars.s_playerName, name);
            zdo.SetOwner(peer.Uid);
            peer.Character = zdo;
            // The host-side peer runs on _hostEnd, and m_characterID links it to the ZDO made
            // above.
            peer.NetPeer = new ZNetPeer(peer._hostEnd, server: false) { m_uid = peer.Uid, m_playerName = name, m_playerID = peer.PlayerId, m_refPos = at, m_characterID = zdo.m_uid };
            ((List<ZNetPeer>)s_netPeers.GetValue(ZNet.instance)).Add(peer.NetPeer);
            ZDOMan.instance.AddPeer(peer.NetPeer);
            ZRoutedRpc.instance.AddPeer(peer.NetPeer);
            s_peers.Add(peer);
            if (s_pump == null)
            {
                s_pump = new GameObject("VirtualPeers");
                UnityEngine.Object.DontDestroyOnLoad(s_pump);
                s_pump.AddComponent<Pump>();
            }
            Say("vc_peer: " + name + " joined (computer " + peer.Uid + ", player " + peer.PlayerId + ") at " + at.x.ToString("0.0") + " " + at.z.ToString("0.0"));
            return peer;
        }

        /// <summary>
        /// Remove returns false after the first call, so calling Leave again does nothing.
        /// </summary>
        public void Leave()
        {
            if (!s_peers.Remove(this))
            {
                return;
            }
            // Disconnect only runs while ZNet still lists the peer; with no world left, only the
            // socket is closed.
            if (ZNet.instance != null && NetPeer != null && ZNet.instance.GetPeers().Contains(NetPeer))
            {
                // The game's own way of saying a computer is gone: the players list, the
                // ZDOs it owned, the ZRoutedRpc table and the message.
                ZNet.instance.Disconnect(NetPeer);
            }
            _peerEnd.Close();
            Say("vc_peer: " + Name + " left");
        }

        public static void LeaveAll()
        {
            // Iterates over a copy because Leave removes each peer from s_peers.
            foreach (var peer in s_peers.ToList())
            {
                peer.Leave();
            }
        }

        /// <summary>
        /// The character ZDO is only moved while ZDOMan still has it; after Disconnect it may be
        /// gone, and only the reference position changes.
        /// </summary>
        public void MoveTo(Vector3 at)
        {
            if (NetPeer != null)
            {
                NetPeer.m_refPos = at;
            }
            if (Character != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(Character.m_uid) != null)
            {
                Character.SetPosition(at);
            }
        }

        /// <summary>
        /// Reports the reference position, not the character ZDO's position.
        /// </summary>
        public Vector3 Position => NetPeer == null ? Vector3.zero : NetPeer.m_refPos;

        /// <summary>
        /// Stored as stable hashes, the same value OnRouted reads from m_methodHash.
        /// </summary>
        public void Answer(params string[] methods)
        {
            foreach (var method in methods)
            {
                _answers.Add(method.GetStableHashCode());
                Know(method);
            }
        }

        /// <summary>
        /// Clears only the answered list; refused methods and known names stay.
        /// </summary>
        public void AnswerNothing() => _answers.Clear();

        public void Refuse(params string[] methods)
        {
            foreach (var method in methods)
            {
                _refused.Add(method.GetStableHashCode());
                Know(method);
            }
        }

        /// <summary>
        /// Only affects logging: methods named here are logged when received, and nothing else
        /// changes.
        /// </summary>
        public void Know(params string[] methods)
        {
            foreach (var method in methods)
            {
                _names[method.GetStableHashCode()] = method;
            }
        }

        /// <summary>
        /// Reads the first argument of the last call as a string; returns "" when the method never
        /// arrived or that argument doesn't read as a string.
        /// </summary>
        public string LastText(string method)
        {
            if (!_lastArgs.TryGetValue(method.GetStableHashCode(), out var bytes))
            {
                return "";
            }
            try
            {
                return new ZPackage(bytes).ReadString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string LastTextFrom(string method, ZDOID from)
        {
            if (!_lastArgsFrom.TryGetValue(new KeyValuePair<int, ZDOID>(method.GetStableHashCode(), from), out var bytes))
            {
                return "";
            }
            try
            {
                return new ZPackage(bytes).ReadString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Zero when the method never arrived for that target.
        /// </summary>
        public int GotFrom(string method, ZDOID from) => _gotFrom.TryGetValue(new KeyValuePair<int, ZDOID>(method.GetStableHashCode(), from), out var n) ? n : 0;
        /// <summary>
        /// Null when the method never arrived.
        /// </summary>
        public byte[] LastArgs(string method) => _lastArgs.TryGetValue(method.GetStableHashCode(), out var b) ? b : null;
        public int Got(string method) => _got.TryGetValue(method.GetStableHashCode(), out var n) ? n : 0;

        // Two at once would wipe out one another's ids, so only one at a time.
        public void AsPeer(Action act)
        {
            // Calling AsPeer inside its own action just runs the action, because the ids are
            // already swapped.
            if (Current == this)
            {
                act();
                return;
            }
            if (!s_peers.Contains(this))
            {
                Say("vc_peer: " + Name + " has left: nothing sent as " + Name);
                return;
            }
            if (Current != null)
            {
                throw new InvalidOperationException("vc_peer: already acting as " + Current.Name);
            }
            // The host's values are captured before anything is swapped, so the finally block can
            // put them back.
            var zdoMan = ZDOMan.instance;
            var routed = ZRoutedRpc.instance;
            var host = (long)s_sessionId.GetValue(zdoMan);
            var hostRouted = (long)s_routedId.GetValue(routed);
            var local = Player.m_localPlayer;
            // Null when no Player object for the character ZDO is loaded, and then
            // Player.m_localPlayer is null for the whole act.
            var character = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID() == Character?.m_uid);
            try
            {
                // Saved before Current is set, so ServerFromPeer never returns a stale host id.
                s_hostRoutedId = hostRouted;
                _hostStandIn.m_uid = host;
                _hostStandIn.m_refPos = local != null ? local.transform.position : Vector3.zero;
                s_isServer.SetValue(ZNet.instance, false);
                Current = this;
                // Cleared before the act, so only owners written during this act get reset
                // afterwards.
                s_ownedInScope.Clear();
                // With both ids set to the peer's uid, ZDOs the action creates or takes over, and
                // RPCs it sends, carry the peer's uid.
                s_sessionId.SetValue(zdoMan, Uid);
                s_routedId.SetValue(routed, Uid);
                Player.m_localPlayer = character;
                // Flags every loaded ZDO the peer owns as locally owned and clears the flag on the
                // host's.
                MarkOwned(Uid);
                act();
            }
            finally
            {
                // Runs even when the action throws, so the host never stays swapped out.
                Current = null;
                s_isServer.SetValue(ZNet.instance, true);
                s_sessionId.SetValue(zdoMan, host);
                s_routedId.SetValue(routed, hostRouted);
                Player.m_localPlayer = local;
                MarkOwned(host);
                // MarkOwned only walks ZDOs with a loaded instance, so ZDOs whose owner changed
                // during the act are reset here as well; one handed to the peer has owner equal to
                // the peer's uid, so its flag becomes false.
                var args = new object[1];
                foreach (var zdo in s_ownedInScope)
                {
                    args[0] = zdo.GetOwner() == host;
                    s_ownerSetter.Invoke(zdo, args);
                }
                s_ownedInScope.Clear();
            }
        }

        // The RPC is invoked on the host as if this peer sent it.
        public void Send(ZNetView target, string method, params object[] args)
        {
            // Does nothing for a null or invalid view.
            if (target == null || !target.IsValid())
            {
                return;
            }
            // InvokeRPC runs inside an act, so RouteFromPeer sends it through this peer's socket
            // and the host receives it on _hostEnd as from the peer.
            AsPeer(() => target.InvokeRPC(method, args));
        }

        private static void MarkOwned(long uid)
        {
            // Does nothing when ZNetScene is gone or its instance table isn't the expected type.
            if (ZNetScene.instance == null || !(s_instances.GetValue(ZNetScene.instance) is Dictionary<ZDO, ZNetView> instances))
            {
                return;
            }
            var args = new object[1];
            foreach (var zdo in instances.Keys)
            {
                var owned = zdo != null && zdo.GetOwner() == uid;
                // The flag is written only where it differs from what the owner uid says.
                if (zdo != null && zdo.IsOwner() != owned)
                {
                    args[0] = owned;
                    s_ownerSetter.Invoke(zdo, args);
                }
            }
        }

        /// <summary>
        /// Every call is counted and stored before deciding whether to answer, so refused and
        /// unanswered methods still show in Got and LastArgs.
        /// </summary>
        private void OnRouted(ZRpc rpc, ZPackage pkg)
        {
            var data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(pkg);
            _got[data.m_methodHash] = _got.TryGetValue(data.m_methodHash, out var n) ? n + 1 : 1;
            _lastArgs[data.m_methodHash] = data.m_parameters.GetArray();
            var from = new KeyValuePair<int, ZDOID>(data.m_methodHash, data.m_targetZDO);
            _gotFrom[from] = _gotFrom.TryGetValue(from, out var seen) ? seen + 1 : 1;
            // The per-target entry holds the same array as the per-method entry.
            _lastArgsFrom[from] = _lastArgs[data.m_methodHash];
            if (_names.TryGetValue(data.m_methodHash, out var name))
            {
                Say("vc_peer: " + Name + " got " + name);
            }
            // Owned means the target ZDO exists in ZDOMan and its owner is this peer's uid.
            var owned = !data.m_targetZDO.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(data.m_targetZDO) is ZDO zdo && zdo.GetOwner() == Uid;
            // Refuse wins over both: a method in _answers and _refused is ignored, and an owned
            // target with a method in neither list is answered.
            if ((!owned && !_answers.Contains(data.m_methodHash)) || _refused.Contains(data.m_methodHash))
            {
                return;
            }
            // Rewinds the parameter package, so the handler reads the arguments from the first
            // one.
            data.m_parameters.SetPos(0);
            try
            {
                // The host's own handler runs inside an act, so the handler sees the peer's ids
                // and any reply it routes goes back through RouteFromPeer.
                AsPeer(() => s_handleRouted.Invoke(ZRoutedRpc.instance, new object[] { data }));
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps handler exceptions in TargetInvocationException; they are
                // logged and not thrown further.
                Say(string.Format("vc_peer: {0}'s answer to {1} threw {2}", Name, name ?? data.m_methodHash.ToString(), e));
            }
        }

        /// <summary>
        /// Called by RouteFromPeer during an act; the host side receives the serialized data as a
        /// "RoutedRPC" call from this peer.
        /// </summary>
        private void SendToHost(ZRoutedRpc.RoutedRPCData data)
        {
            var pkg = new ZPackage();
            data.Serialize(pkg);
            _rpc.Invoke("RoutedRPC", new object[] { pkg });
        }

        private void Tick(float dt)
        {
            // Once the peer's end is closed, for example after the host disconnects it, the peer
            // leaves on its next tick.
            if (!_peerEnd.IsConnected())
            {
                Leave();
                return;
            }
            // Pumping the peer's RPC dispatches the packages that have arrived, which reach
            // OnRouted.
            _rpc.Update(dt);
        }

        private static long NewUid()
        {
            long uid;
            do
            {
                uid = global::Utils.GenerateUID();
            }
            while (uid == ZNet.GetUID() || s_peers.Any(p => p.Uid == uid));
            return uid;
        }

        // One patch to several methods, installed once, which passes straight through outside
        // an act and answers for the acting peer within one.
        private static void Patch()
        {
            if (s_harmony != null)
            {
                return;
            }
            s_harmony = new HarmonyLib.Harmony("vikingcolonies.testkit.peers");
            // Each prefix returns true to let the game's method run when no peer is acting, and
            // false to skip it while one is.
            s_harmony.Patch(s_routeRpc, prefix: new HarmonyMethod(typeof(VirtualPeer), nameof(RouteFromPeer)));
            s_harmony.Patch(s_serverPeerId, prefix: new HarmonyMethod(typeof(VirtualPeer), nameof(ServerFromPeer)));
            s_harmony.Patch(s_getServerPeer, prefix: new HarmonyMethod(typeof(VirtualPeer), nameof(ServerPeerFromPeer)));
            s_harmony.Patch(s_setOwnerInternal, postfix: new HarmonyMethod(typeof(VirtualPeer), nameof(OwnerSetInScope)));
        }

        // An owner written while a peer acts: its local ownership is put back after.
        private static void OwnerSetInScope(ZDO __instance) { if (Current != null && __instance != null) s_ownedInScope.Add(__instance); }

        /// <summary>
        /// Filled only by OwnerSetInScope, and cleared at the start and end of every act.
        /// </summary>
        private static readonly HashSet<ZDO> s_ownedInScope = new HashSet<ZDO>();

        /// <summary>
        /// During an act the server routed id reported to callers is the host's saved one, so the
        /// peer's calls target the host, not itself.
        /// </summary>
        private static bool ServerFromPeer(ref long __result)
        {
            if (Current == null)
            {
                return true;
            }
            __result = s_hostRoutedId;
            return false;
        }

        private static bool ServerPeerFromPeer(ref ZNetPeer __result)
        {
            if (Current == null)
            {
                return true;
            }
            __result = Current._hostStandIn;
            return false;
        }

        /// <summary>
        /// During an act every routed call, whatever its target, goes to the host over the peer's
        /// socket and is not delivered locally.
        /// </summary>
        private static bool RouteFromPeer(ZRoutedRpc.RoutedRPCData rpcData)
        {
            if (Current == null)
            {
                return true;
            }
            Current.SendToHost(rpcData);
            return false;
        }

        private sealed class Pump : MonoBehaviour
        {
            private void Update()
            {
                if (ZNet.instance == null)
                {
                    // With no world, the peers are dropped from the list without Leave, since
                    // there is no ZNet to disconnect them from.
                    s_peers.Clear();
                    return;
                }
                // Iterates over a copy because Tick can call Leave, which removes from s_peers.
                foreach (var peer in s_peers.ToList())
                {
                    peer.Tick(Time.deltaTime);
                }
            }
        }
    }
}
