/*
 * Answers whether a settler's body is known. On the server, Ask answers at once from
 * Citizen.BodyKnown. On a client, it stores the callback under the settler id, broadcasts a query,
 * and starts a five-second realtime wait. Only the server replies, and only to the asker.
 * Whichever comes first, OnAnswer or GiveUp, removes the waiting entry and calls the callback.
 * RegisterRpc runs after Game.Start, so no query is answered before then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Whether a settler's body is known: the server answers at once for itself; a client asks
    /// the server over an RPC (a body known or a settler recorded dead counts as found), and
    /// gets NoAnswer when nothing comes back within five seconds.
    /// </summary>
    [HarmonyPatch]
    internal static class BodyCheck
    {
        private const string RpcQuery = "vc_BodyQuery";
        private const string RpcAnswer = "vc_BodyAnswer";
        private const float AnswerSeconds = 5f;
        private static readonly Dictionary<string, Action<Answer>> s_waiting = new Dictionary<string, Action<Answer>>();

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<string>(RpcQuery, OnQuery);
            ZRoutedRpc.instance?.Register<string, bool>(RpcAnswer, OnAnswer);
        }

        public static void Ask(string citizenId, Action<Answer> then)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { then(Answer.NoAnswer); return; }
            if (ZNet.instance.IsServer()) { then(Citizen.BodyKnown(citizenId) ? Answer.Found : Answer.NotFound); return; }
            // A second Ask for the same id before an answer arrives replaces the earlier callback.
            s_waiting[citizenId] = then;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcQuery, citizenId);
            Plugin.Instance.StartCoroutine(GiveUp(citizenId));
        }

        private static IEnumerator GiveUp(string citizenId)
        {
            yield return new WaitForSecondsRealtime(AnswerSeconds);
            // If the answer already came, OnAnswer removed the entry, and the timeout does
            // nothing.
            if (!s_waiting.TryGetValue(citizenId, out var then)) { yield break; }
            s_waiting.Remove(citizenId);
            then(Answer.NoAnswer);
        }

        private static void OnQuery(long sender, string citizenId)
        {
            // Every peer receives the broadcast query, but only the server answers it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            // Unlike the server's own check in Ask, this reply also counts a settler recorded dead
            // as found.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, citizenId, Citizen.BodyKnown(citizenId) || ColonyDeaths.IsDead(citizenId));
        }

        private static void OnAnswer(long sender, string citizenId, bool found)
        {
            if (!s_waiting.TryGetValue(citizenId, out var then)) { return; }
            s_waiting.Remove(citizenId);
            then(found ? Answer.Found : Answer.NotFound);
        }

        public enum Answer { NotFound, Found, NoAnswer }
    }
}
