/*
 * Console command that, only with a local player in a test world, parses its arguments into a
 * PeerRequest and applies it to the shared VirtualPeer registry, printing one result line. Join
 * places the peer relative to where the local player faces, flattened to the ground plane. Leave
 * and list only remove or read peers that already exist. Every action first routes the peer's
 * output to the event log.
 */
using System.Linq;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// A pretend second player, by hand, in a test world: "vc_peer join &lt;name&gt; 6 4" puts them on an in-memory
    /// connection, a stranger to every colony, standing 6 m to your right and 4 m ahead; "leave &lt;name&gt;" takes
    /// them off, "list" says who is there.
    /// </summary>
    internal sealed class PeerCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "vc_peer"; } }
        public override string Help { get { return "VikingColonies (test worlds): 'vc_peer join <name> [dx dz] | leave <name> | list': a pretend second player on an in-memory connection, a stranger to every colony, standing dx m to the right and dz m ahead"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player local = Player.m_localPlayer;
            // ZNet.instance is checked before GetWorldName is called on it.
            if (local == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_peer: test worlds only");
                return;
            }

            // An invalid parse prints its own error and changes nothing.
            PeerRequest request = PeerRequest.Parse(args);
            if (!request.Valid)
            {
                BuildCommand.Print(request.Error);
                return;
            }

            BuildCommand.Print(Apply(request, local));
        }

        private static string Apply(PeerRequest request, Player local)
        {
            // Runs on every action, so peer output reaches the log even when vc_peer is the first
            // command used.
            PeerLog.Speak();
            switch (request.Action)
            {
                case PeerAction.Leave:
                {
                    VirtualPeer gone = VirtualPeer.Find(request.Name);
                    if (gone == null)
                    {
                        return "vc_peer: no " + request.Name + " here";
                    }
                    gone.Leave();
                    return "vc_peer: " + request.Name + " left";
                }

                case PeerAction.List:
                    // Each peer is shown with x and z to one decimal, for example "Bjorn at 12.0
                    // -3.5".
                    return VirtualPeer.All.Count == 0
                        ? "vc_peer: nobody"
                        : "vc_peer: " + string.Join(", ", VirtualPeer.All.Select(v => string.Format("{0} at {1:0.0} {2:0.0}", v.Name, v.Position.x, v.Position.z)).ToArray());

                // Join is the default action.
                default:
                {
                    // Forward is flattened and normalized. Facing along +z gives right = up ×
                    // (0,0,1) = (1,0,0), so "join Bjorn 6 4" lands 6 m along +x and 4 m along +z.
                    // Facing straight up or down normalizes to zero and puts the peer on the
                    // player's spot.
                    Vector3 ahead = local.transform.forward;
                    ahead.y = 0f;
                    ahead.Normalize();
                    Vector3 right = Vector3.Cross(Vector3.up, ahead);
                    Vector3 spot = PeerHelpers.OnGround(local.transform.position + right * request.Dx + ahead * request.Dz);
                    string why;
                    // Join returns null and fills why when the peer cannot be added.
                    VirtualPeer peer = VirtualPeer.Join(request.Name, spot, out why);
                    return peer != null ? "vc_peer: " + request.Name + " joined" : "vc_peer: can't join (" + why + ")";
                }
            }
        }
    }

    /// <summary>
    /// The virtual peer's lines go to the mod's event log.
    /// </summary>
    internal static class PeerLog
    {
        public static void Speak()
        {
            // This assigns rather than adds, so repeated calls leave one handler.
            VirtualPeer.Say = Log.Event;
        }
    }
}
