/*
 * Answers, from any machine, whether a settler's body is still known. A server answers at once
 * from Citizen.BodyKnown. A client parks the callback in s_waiting under the settler id,
 * broadcasts a query and starts a real-time timer. Whichever comes first removes the entry and
 * runs the callback, so each parked callback runs once: the server's reply through OnAnswer, or
 * the timeout in GiveUp. Both RPC handlers are registered on every Game.Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingColonies.Citizens
{
    // Asks whether this world still holds a trace of a settler. The server records every body,
    // so the question is judged there, and the answer comes back over an RPC.
    [HarmonyPatch]
    internal static class BodyCheck
    {
        private const string RpcQuery = "vc_BodyQuery";
        private const string RpcAnswer = "vc_BodyAnswer";
        private const float AnswerSeconds = 5f;

        // A question is given up after a few seconds and answered with NoAnswer.
        private static readonly Dictionary<string, Action<Answer>> s_waiting =
            new Dictionary<string, Action<Answer>>();

        public enum Answer
        {
            NotFound,  // asked, and nothing on this world holds him any more
            Found,     // the body, or the register of the living, still reads him
            NoAnswer,  // the server did not say within the wait; the caller may hold a number back
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<string>(RpcQuery, OnQuery);
            ZRoutedRpc.instance?.Register<string, bool>(RpcAnswer, OnAnswer);
        }

        /// <summary>Asks the server, wherever this machine happens to be. <paramref name="then"/>
        /// runs once, with the answer, or with <see cref="Answer.NoAnswer"/> if none came.</summary>
        public static void Ask(string citizenId, Action<Answer> then)
        {
            // Without a network or a routed RPC there is nobody to ask, so the callback runs at
            // once with NoAnswer.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                then(Answer.NoAnswer);
                return;
            }
            if (ZNet.instance.IsServer())
            {
                then(Citizen.BodyKnown(citizenId) || ColonyDeaths.IsDead(citizenId)
                    ? Answer.Found : Answer.NotFound);
                return;
            }
            // A second Ask for the same id before an answer arrives replaces the callback that was
            // parked.
            s_waiting[citizenId] = then;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcQuery, citizenId);
            Plugin.Instance.StartCoroutine(GiveUp(citizenId));
        }

        private static IEnumerator GiveUp(string citizenId)
        {
            // The callback parked by the Ask that started this timer.
            s_waiting.TryGetValue(citizenId, out Action<Answer> mine);
            // WaitForSecondsRealtime counts unscaled time, so a paused or slowed game does not
            // stretch the wait.
            yield return new WaitForSecondsRealtime(AnswerSeconds);
            // If an answer has already arrived it removed the entry, and the timeout then does
            // nothing. A callback parked by a later Ask is left to that Ask's own timer.
            if (!s_waiting.TryGetValue(citizenId, out Action<Answer> a) || !ReferenceEquals(a, mine)) yield break;
            s_waiting.Remove(citizenId);
            a(Answer.NoAnswer);
        }

        private static void OnQuery(long sender, string citizenId)
        {
            // Every peer that receives the query runs this, but only the server replies, and only
            // to the asking sender.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Also counts when the journal has already recorded the fall: the body may be
            // spawned a few frames behind that.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, citizenId,
                Citizen.BodyKnown(citizenId) || ColonyDeaths.IsDead(citizenId));
        }

        private static void OnAnswer(long sender, string citizenId, bool found)
        {
            // An answer that arrives after the timeout finds no entry and is dropped.
            if (!s_waiting.TryGetValue(citizenId, out Action<Answer> a)) return;
            s_waiting.Remove(citizenId);
            a(found ? Answer.Found : Answer.NotFound);
        }
    }
}
