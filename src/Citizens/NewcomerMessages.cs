using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// Tells a colony's players when a newcomer is coming (name and job) or when there
    /// is no body for one. Only players within the hall's range are told.
    [HarmonyPatch]
    internal static class NewcomerMessages
    {
        /// <summary>
        /// The text of the last message shown on this client, or empty before any.
        /// </summary>
        public static string LastShown { get; private set; } = "";

        const string RpcName = "vc_Newcomer";
        /// The marker for "no settler body". Localized on the receiving side (player's language).
        const string NoBody = "#nobody";

        /// <summary>
        /// The RPC is registered again on every Game.Start, so it is in place on each client that
        /// starts a game.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        static void RegisterRpc()
            => ZRoutedRpc.instance?.Register<string, Vector3>(RpcName, OnNewcomer);

        public static void SendNoBody(Vector3 hall) => Send(NoBody, hall);

        /// <summary>
        /// Target 0L is routed to every peer, and each receiver filters by its own distance to the
        /// hall.
        /// </summary>
        public static void Send(string name, Vector3 hall)
            => ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName, name ?? "", hall);

        static void OnNewcomer(long sender, string name, Vector3 hall)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var at = new GroundPoint(hall.x, hall.z);
            if (!DeathNotice.ShouldTell(new GroundPoint(me.transform.position.x, me.transform.position.z),
                at, hallKnown: true, at, HallRules.RadiusAt(hall))) return;
            // A name with three or more '|' parts is name|job|third, with the last two localized;
            // anything shorter is shown as an arrival with the raw name.
            var parts = (name ?? "").Split('|');
            string text = name == NoBody
                ? Localization.instance.Localize("$vc_no_settler_body")
                : parts.Length >= 3
                    ? string.Format(Localization.instance.Localize("$vc_newcomer_coming"), parts[0],
                        Localization.instance.Localize(parts[1]), Localization.instance.Localize(parts[2]))
                    : string.Format(Localization.instance.Localize("$vc_newcomer_arrived"), parts[0]);
            LastShown = text;
            me.Message(MessageHud.MessageType.Center, text);
            Chat.instance?.AddString(text);
        }
    }
}
