/*
 * Records what each citizen's tool strike damages between BeginSwing and EndSwing, and can cancel
 * damage to anything other than the chosen aim. BeginSwing opens an empty hit list and stores a
 * callback and an aim for the citizen. A postfix on Humanoid.OnAttackTrigger runs that callback.
 * Prefixes on the Damage methods of trees, logs, destructibles, rocks and building pieces route
 * through Note, which appends a Hit. EndSwing clears the citizen's entries and hands back the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Jobs
{
    internal static class SwingLog
    {
        /// <summary>
        /// One recorded damage call; Stopped marks a hit that was blocked because it landed on
        /// something other than the aim.
        /// </summary>
        public struct Hit
        {
            public GameObject Target;
            public string Name;
            public float Chop;
            public bool Stopped;
        }

        private static readonly Dictionary<Citizen, List<Hit>> s_open = new Dictionary<Citizen, List<Hit>>();
        private static readonly Dictionary<Citizen, Action> s_onAxeLands = new Dictionary<Citizen, Action>();
        private static readonly Dictionary<Citizen, GameObject> s_aims = new Dictionary<Citizen, GameObject>();
        /// <summary>
        /// Tallies are keyed by the citizen's Id string, not by the Citizen object, so a new object
        /// with the same Id finds the same tally.
        /// </summary>
        private static readonly Dictionary<string, SwingTally> s_tallies = new Dictionary<string, SwingTally>();

        /// <summary>
        /// When set, Note records nothing and lets every damage call through.
        /// </summary>
        public static bool DirectHit;

        public static void BeginSwing(Citizen citizen, Action onAxeLands, GameObject aim = null)
        {
            // Unity's overloaded == reports destroyed citizens as null, so their leftover entries
            // are dropped before a new swing is opened.
            foreach (Citizen gone in s_open.Keys.Where(c => c == null).ToList())
            {
                s_open.Remove(gone);
                s_onAxeLands.Remove(gone);
                s_aims.Remove(gone);
            }

            // Beginning again for the same citizen discards any hits from an unfinished earlier
            // swing.
            s_open[citizen] = new List<Hit>();
            s_onAxeLands[citizen] = onAxeLands;
            s_aims[citizen] = aim;
        }

        public static List<Hit> Peek(Citizen citizen)
        {
            return s_open.TryGetValue(citizen, out List<Hit> open) ? open : null;
        }

        public static List<Hit> EndSwing(Citizen citizen)
        {
            s_onAxeLands.Remove(citizen);
            s_aims.Remove(citizen);

            // Returns null when no swing was open; the callback and aim are cleared either way.
            if (!s_open.TryGetValue(citizen, out List<Hit> open))
            {
                return null;
            }

            s_open.Remove(citizen);
            return open;
        }

        public static SwingTally TallyFor(Citizen citizen)
        {
            // A null Id maps to the empty key, so all citizens without an Id share one tally.
            string key = citizen.Id ?? "";

            if (!s_tallies.TryGetValue(key, out SwingTally tally))
            {
                s_tallies[key] = tally = new SwingTally();
            }

            return tally;
        }

        private static bool Note(UnityEngine.Component target, HitData hit)
        {
            // Returning true lets the game's Damage run as usual, and that is the answer whenever
            // the hit is not part of an open swing.
            if (DirectHit || hit == null || s_open.Count == 0)
            {
                return true;
            }

            Character attacker = hit.GetAttacker();
            Citizen citizen = attacker != null ? attacker.GetComponent<Citizen>() : null;

            if (citizen == null || !s_open.TryGetValue(citizen, out List<Hit> swing))
            {
                return true;
            }

            // A hit is stopped only when an aim was given and the damaged object is a different
            // GameObject. Example: the aim is tree A and the blow also reaches tree B, so B's hit
            // is logged as Stopped.
            bool stopped = s_aims.TryGetValue(citizen, out GameObject aim)
                && !object.ReferenceEquals(aim, null)
                && !object.ReferenceEquals(aim, target.gameObject);

            swing.Add(new Hit
            {
                Target = target.gameObject,
                Name = Utils.GetPrefabName(target.gameObject),
                Chop = hit.m_damage.m_chop,
                Stopped = stopped
            });

            // A Harmony prefix returning false skips the original Damage, so a stopped hit deals
            // no damage.
            return !stopped;
        }

        [HarmonyPatch]
        private static class AxeLandsHook
        {
            /// <summary>
            /// Counts callback failures so that only the first three are logged.
            /// </summary>
            private static int s_toldBlowFailed;

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPostfix]
            private static void AxeLands(Humanoid __instance)
            {
                if (s_onAxeLands.Count == 0)
                {
                    return;
                }

                Citizen citizen = __instance.GetComponent<Citizen>();

                if (citizen == null || !s_onAxeLands.TryGetValue(citizen, out Action onAxeLands))
                {
                    return;
                }

                try
                {
                    // An exception from the callback is caught so that the game's attack handling
                    // carries on.
                    onAxeLands?.Invoke();
                }
                catch (Exception e)
                {
                    if (s_toldBlowFailed++ < 3)
                    {
                        Log.Error($"{citizen.CitizenName}'s blow failed: {e}");
                    }
                }
            }
        }

        [HarmonyPatch]
        private static class TreeHitHook
        {
            [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
            [HarmonyPrefix]
            private static bool TreeHit(TreeBase __instance, HitData hit) => Note(__instance, hit);
        }

        [HarmonyPatch]
        private static class LogHitHook
        {
            [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
            [HarmonyPrefix]
            private static bool LogHit(TreeLog __instance, HitData hit) => Note(__instance, hit);
        }

        [HarmonyPatch]
        private static class DestructibleHitHook
        {
            [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
            [HarmonyPrefix]
            private static bool DestructibleHit(Destructible __instance, HitData hit) => Note(__instance, hit);
        }

        [HarmonyPatch]
        private static class RockHitHook
        {
            [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
            [HarmonyPrefix]
            private static bool RockHit(MineRock __instance, HitData hit) => Note(__instance, hit);
        }

        [HarmonyPatch]
        private static class BigRockHitHook
        {
            [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
            [HarmonyPrefix]
            private static bool BigRockHit(MineRock5 __instance, HitData hit) => Note(__instance, hit);
        }

        [HarmonyPatch]
        private static class PieceHitHook
        {
            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
            [HarmonyPrefix]
            private static bool PieceHit(WearNTear __instance, HitData hit) => Note(__instance, hit);
        }
    }
}
