/*
 * Announces a newcomer to players near its colony's hall. Send broadcasts one routed RPC carrying
 * a name string and the hall's position. Each client's OnNewcomer checks whether its local player
 * is within the hall's reach, splits the string on '|' into name, race token and trade token, and
 * localises the tokens. The line is shown in the centre of the screen and kept in chat. The NoBody
 * marker takes the place of a name when nobody was found.
 */
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    // ========================================================================
    //  What a player is told when a settler arrives: one RPC -- the settler's
    //  first name, race token, and trade -- and each receiving client puts the
    //  words in that player's own language.
    // ========================================================================
    [HarmonyLib.HarmonyPatch]
    internal static class NewcomerMessages
    {
        private const string RpcName = "vc_Newcomer";
        /// <summary>
        /// Compared against the whole received string before the split parts are used.
        /// </summary>
        private const string NoBody = "#nobody";    // a call that found nobody to send

        // What the newcomer message last said, exposed for the test harness.
        public static string LastShown { get; private set; } = "";

        [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string, Vector3>(RpcName, OnNewcomer);
        }

        // Nobody could be found: say that, from the hall, rather than announce a settler.
        public static void SendNoBody(Vector3 hall) => Send(NoBody, hall);

        public static void Send(string name, Vector3 hall)
        {
            // Target 0 sends the call to every peer, and each one decides for itself whether to
            // show it; a null name goes out as empty.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName, name ?? "", hall);
        }

        private static void OnNewcomer(long sender, string name, Vector3 hall)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Told only where the hall's news reaches.
            var at = new GroundPoint(hall.x, hall.z);
            if (!Core.DeathNotice.ShouldTell(new GroundPoint(me.transform.position.x, me.transform.position.z),
                    at, inColony: true, at, Buildings.HallRules.RadiusAt(hall))) return;
            // Example: "Name|race|trade" gives three parts and the full line; a lone "Name", or an
            // empty string, gives one part and the bare-name line.
            string[] parts = (name ?? "").Split('|');
            // The marker is checked first, so it never reaches either format line.
            string text = name == NoBody
                ? Localization.instance.Localize("$vc_no_settler_body")
                : parts.Length >= 3
                    ? Words.Format("$vc_newcomer_coming",
                        parts[0], Localization.instance.Localize(parts[1]),
                        Localization.instance.Localize(parts[2]))
                    // A bare name: still say who arrived.
                    : Words.Format("$vc_newcomer_arrived", parts[0]);
            LastShown = text;
            me.Message(MessageHud.MessageType.Center, text);
            // Without a chat instance the line appears only in the centre of the screen.
            Chat.instance?.AddString(text);   // and keep it in the chat
        }
    }
}
