/*
 * join2's second test game on the runner's own server. The platform refuses a second session of an
 * account that is already playing (a duplicate request); on a dedicated server, and only when the
 * runner turns it on, that refusal is overturned for an account already among the ready peers, in a
 * test world only. SecondGameTicket (Core/TestSchedule.cs) holds the rules; this applies them.
 */
using System;
using System.Linq;
using HarmonyLib;
using VikingColonies.Core;

namespace VikingColonies
{
    public static class TestServerSecondGame
    {
        // Patches the ticket check under the plugin's own Harmony instance; does nothing unless on.
        public static void Apply(Harmony harmony)
        {
            if (!SecondGameTicket.Patch(UnityEngine.Application.isBatchMode, Environment.GetEnvironmentVariable(SecondGameTicket.Variable)))
            {
                return;
            }
            harmony.Patch(AccessTools.Method(typeof(ZSteamMatchmaking), "VerifySessionTicket"),
                postfix: new HarmonyMethod(typeof(TestServerSecondGame), nameof(LetSecondGameIn)));
        }

        private static void LetSecondGameIn(object steamID, ref bool __result)
        {
            if (__result || ZNet.instance == null)
            {
                return;
            }
            var ready = ZNet.instance.GetPeers().Where(p => p.IsReady() && p.m_socket != null).Select(p => p.m_socket.GetHostName());
            bool joined = SecondGameTicket.AccountJoined(steamID?.ToString(), ready);
            // A refused ticket of an account already playing here is the platform's duplicate request.
            __result = SecondGameTicket.LetIn(ZNet.instance.GetWorldName(), joined ? SecondGameTicket.DuplicateRequest : 0, joined);
        }
    }
}
