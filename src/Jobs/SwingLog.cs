/*
 * Tracks a citizen's open swing from BeginSwing to EndSwing. Three dictionaries keyed by citizen
 * hold the swing's recorded hits, the callback to run when the attack triggers, and the aimed
 * object. The OnAttackTrigger postfix runs that callback. Prefixes on the Damage methods of trees,
 * logs, destructibles, rocks and building pieces pass each hit through Note, which records it and
 * returns false to cancel damage to anything but the aim. Blow totals and swing tallies are kept
 * by citizen id and outlive each swing. A swing must be opened before the attack fires and ended
 * afterward to collect its hits.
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
    /// <summary>
    /// Records what each of a citizen's own swings lands on, as the game reports it. While a swing is
    /// open and has an aim, a hit on anything other than the aimed object is recorded and stopped.
    /// </summary>
    internal static class SwingLog
    {
        /// <summary>
        /// One recorded hit. Stopped is true when the game's damage was cancelled because the
        /// target was not the swing's aim.
        /// </summary>
        public struct Hit
        {
            public GameObject Target;
            public string Name;
            public float Chop;
            public bool Stopped;
        }

        /// <summary>The blows a citizen landed and the chop damage they dealt.</summary>
        public sealed class Landed
        {
            public int Blows;
            public float Chop;
        }

        /// <summary>While set, hits are not recorded and always go through.</summary>
        public static bool DirectHit;

        /// <summary>Runs the citizen's own code for the swing when the game fires the attack's trigger.</summary>
        [HarmonyPatch]
        private static class AxeLandsHook
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
            [HarmonyPostfix]
            private static void AxeLands(Humanoid __instance)
            {
                // With no swing open anywhere, every humanoid's attack trigger costs only this
                // count check.
                if (s_onAxeLands.Count == 0)
                {
                    return;
                }
                Citizen citizen = __instance.GetComponent<Citizen>();
                if (citizen == null || !s_onAxeLands.TryGetValue(citizen, out Action axeLands))
                {
                    return;
                }
                // A throwing callback is caught so the error never reaches the game's attack code.
                // The counter grows on every failure, but only the first three are logged.
                try { axeLands?.Invoke(); }
                catch (Exception e)
                {
                    if (s_toldBlowFailed++ < 3) { Log.Error($"{citizen.CitizenName}'s blow failed: {e}"); }
                }
            }

            private static int s_toldBlowFailed;
        }

        [HarmonyPatch]
        private static class TreeHitHook
        {
            /// <summary>
            /// Like the other hooks below, this prefix returns Note's result, and a false result
            /// skips the game's own Damage for that hit.
            /// </summary>
            [HarmonyPatch(typeof(TreeBase), "Damage")]
            [HarmonyPrefix]
            private static bool TreeHit(TreeBase __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class LogHitHook
        {
            [HarmonyPatch(typeof(TreeLog), "Damage")]
            [HarmonyPrefix]
            private static bool LogHit(TreeLog __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class DestructibleHitHook
        {
            [HarmonyPatch(typeof(Destructible), "Damage")]
            [HarmonyPrefix]
            private static bool DestructibleHit(Destructible __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class RockHitHook
        {
            [HarmonyPatch(typeof(MineRock), "Damage")]
            [HarmonyPrefix]
            private static bool RockHit(MineRock __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class BigRockHitHook
        {
            [HarmonyPatch(typeof(MineRock5), "Damage")]
            [HarmonyPrefix]
            private static bool BigRockHit(MineRock5 __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        [HarmonyPatch]
        private static class PieceHitHook
        {
            // Ahead of the other prefixes on a piece's Damage (one that returns false skips those after it), so a
            // stopped hit of an open swing is recorded whatever stops it.
            [HarmonyPatch(typeof(WearNTear), "Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static bool PieceHit(WearNTear __instance, HitData hit)
            {
                return Note(__instance, hit);
            }
        }

        /// <summary>The hits of each citizen's open swing.</summary>
        private static readonly Dictionary<Citizen, List<Hit>> s_open = new Dictionary<Citizen, List<Hit>>();

        /// <summary>The code each citizen's open swing runs when its attack triggers.</summary>
        private static readonly Dictionary<Citizen, Action> s_onAxeLands = new Dictionary<Citizen, Action>();

        /// <summary>What each citizen's open swing aims at, if anything.</summary>
        private static readonly Dictionary<Citizen, GameObject> s_aims = new Dictionary<Citizen, GameObject>();

        /// <summary>
        /// Tallies and landed totals are keyed by citizen Id rather than by citizen object. A null
        /// Id maps to "", so all citizens without an Id share one entry.
        /// </summary>
        private static readonly Dictionary<string, SwingTally> s_tallies = new Dictionary<string, SwingTally>();

        private static readonly Dictionary<string, Landed> s_landed = new Dictionary<string, Landed>();

        internal static bool AllInFullForTest;

        public static Landed LandedFor(Citizen citizen)
        {
            string id = citizen.Id ?? "";
            if (!s_landed.TryGetValue(id, out Landed landed))
            {
                s_landed[id] = landed = new Landed();
            }
            return landed;
        }

        public static void NoteLanded(Citizen citizen, float chop)
        {
            // Each call adds one blow and its chop damage to the citizen's running totals,
            // creating the entry on first use.
            Landed landed = LandedFor(citizen);
            landed.Blows++;
            landed.Chop += chop;
        }

        /// <summary>Opens a swing for the citizen, dropping any left open by citizens that are gone.</summary>
        public static void BeginSwing(Citizen citizen, Action onAxeLands, GameObject aim = null)
        {
            // Unity's == reports destroyed objects as null, so this finds citizens destroyed while
            // a swing was open. The keys are copied with ToList before anything is removed, so the
            // dictionary is not changed while it is being enumerated.
            foreach (Citizen gone in s_open.Keys.Where(c => c == null).ToList())
            {
                s_open.Remove(gone);
                s_onAxeLands.Remove(gone);
                s_aims.Remove(gone);
            }
            // Opening a swing replaces any swing the citizen already had open, dropping its hits
            // and callback. A null aim means no hit is stopped.
            s_open[citizen] = new List<Hit>();
            s_onAxeLands[citizen] = onAxeLands;
            s_aims[citizen] = aim;
        }

        public static GameObject AimOf(Citizen citizen)
        {
            return s_aims.TryGetValue(citizen, out GameObject aim) ? aim : null;
        }

        public static List<Hit> Peek(Citizen citizen)
        {
            // Returns the same list Note appends to, so hits landing after the call still show up
            // in it.
            return s_open.TryGetValue(citizen, out List<Hit> hits) ? hits : null;
        }

        /// <summary>Closes the citizen's swing and hands back what it hit, or null if none was open.</summary>
        public static List<Hit> EndSwing(Citizen citizen)
        {
            // The callback and aim are cleared even when no hit list was open.
            s_onAxeLands.Remove(citizen);
            s_aims.Remove(citizen);
            if (!s_open.TryGetValue(citizen, out List<Hit> hits))
            {
                return null;
            }
            s_open.Remove(citizen);
            return hits;
        }

        public static SwingTally TallyFor(Citizen citizen)
        {
            string id = citizen.Id ?? "";
            if (!s_tallies.TryGetValue(id, out SwingTally tally))
            {
                s_tallies[id] = tally = new SwingTally();
            }
            return tally;
        }

        /// <summary>Records a hit of an open swing; returns false to stop a hit on anything but the aim.</summary>
        private static bool Note(Component target, HitData hit)
        {
            // With DirectHit set, no hit data, or no open swing, the hit goes through and is not
            // recorded.
            if (DirectHit || hit == null || s_open.Count == 0)
            {
                return true;
            }
            Character attacker = hit.GetAttacker();
            Citizen citizen = attacker != null ? attacker.GetComponent<Citizen>() : null;
            if (citizen == null || !s_open.TryGetValue(citizen, out List<Hit> hits))
            {
                return true;
            }
            // ReferenceEquals is used, not Unity's ==. An aim whose object has since been
            // destroyed still counts as set, so every hit is then stopped. For example, aiming at
            // tree A and hitting A and stump B records A with Stopped false and damages it, while
            // B is recorded with Stopped true and its Damage is skipped.
            bool stopped = s_aims.TryGetValue(citizen, out GameObject aim)
                && !ReferenceEquals(aim, null)
                && !ReferenceEquals(aim, target.gameObject);
            hits.Add(new Hit
            {
                Target = target.gameObject,
                Name = Utils.GetPrefabName(target.gameObject),
                Chop = hit.m_damage.m_chop,
                Stopped = stopped
            });
            return !stopped;
        }
    }
}
