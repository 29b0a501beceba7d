/*
 * Marks logs from settler tree-felling with a ZDO bool, using Harmony hooks around tree and log
 * damage that raise a static flag while the cut spawns its drops. The TreeLog Awake postfix writes
 * the mark on any log made while the flag is up. The impact hook sets HittingNow while a marked
 * log collides, so a hit without an attacker during that collision counts as the settler's. Each
 * prefix saves the old flag in __state and its finalizer restores it, so nested calls unwind in
 * order.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Logs from a tree a settler cuts are told by a znet flag from the
    /// moment they are made (the cut spawns every drop before any RPC).
    /// </summary>
    internal static class SettlerLogs
    {
        internal const string MarkName = "vc_settler_log";

        /// <summary>
        /// The key is the stable hash of MarkName, so every peer reads and writes the same ZDO key.
        /// </summary>
        private static readonly int s_mark = StringExtensionMethods.GetStableHashCode(MarkName);

        /// <summary>Set for the duration of the cut - tree and logs alike.</summary>
        private static bool s_spawning;

        internal static bool HittingNow { get; private set; }

        internal static int BlockedForTest;

        internal static bool IsSettlers(GameObject log)
        {
            ZNetView nview = log != null ? log.GetComponent<ZNetView>() : null;
            // False for a null object, for a missing or invalid view, and for any ZDO without the
            // flag.
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(s_mark, false);
        }

        private static bool BySettler(HitData hit)
        {
            var attacker = hit?.GetAttacker();
            return attacker != null && attacker.GetComponent<Citizens.Citizen>() != null;
        }

        /// <summary>A hit without an attacker while a settler's log is
        /// hitting something counts as coming from that log.</summary>
        private static bool FromSettlersLog(HitData hit)
        {
            return HittingNow && hit != null && !hit.HaveAttacker();
        }

        [HarmonyPatch]
        private static class FellHook
        {
            [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
            [HarmonyPrefix]
            private static void Before(HitData hit, out bool __state)
            {
                // Saving the outer value and restoring it in the finalizer keeps an enclosing
                // cut's flag intact when one damage call runs inside another.
                __state = s_spawning;
                s_spawning = BuildingSafety.SpawnsSettlerLog(BySettler(hit), FromSettlersLog(hit));
            }

            [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
            [HarmonyFinalizer]
            private static void After(bool __state)
            {
                s_spawning = __state;
            }
        }

        [HarmonyPatch]
        private static class SplitHook
        {
            [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
            [HarmonyPrefix]
            private static void Before(TreeLog __instance, HitData hit, out bool __state)
            {
                __state = s_spawning;
                // The log counts as the settler's when it is already marked or when the hit came
                // from a marked log's impact; the null check binds only to IsSettlers.
                bool ofSettler = __instance != null && IsSettlers(__instance.gameObject)
                    || FromSettlersLog(hit);
                s_spawning = BuildingSafety.SpawnsSettlerLog(BySettler(hit), ofSettler);
            }

            [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
            [HarmonyFinalizer]
            private static void After(bool __state)
            {
                s_spawning = __state;
            }
        }

        /// <summary>Every log the cut rolls out is marked by znet. The flag
        /// is set on the owner and crosses to the clients with the ZDO.</summary>
        [HarmonyPatch]
        private static class MarkHook
        {
            [HarmonyPatch(typeof(TreeLog), "Awake")]
            [HarmonyPostfix]
            private static void Made(TreeLog __instance)
            {
                // Logs made outside a settler cut are left alone, and only the owning peer writes
                // the flag.
                if (!s_spawning || __instance == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.IsOwner())
                    nview.GetZDO().Set(s_mark, true);
            }
        }

        /// <summary>While a marked log's collision runs, HittingNow is set.</summary>
        [HarmonyPatch]
        private static class ImpactHook
        {
            [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
            [HarmonyPrefix]
            private static void Before(ImpactEffect __instance, out bool __state)
            {
                __state = HittingNow;
                // A finalizer also runs when OnCollisionEnter throws, so HittingNow does not stay
                // set after the collision.
                HittingNow = __instance != null && IsSettlers(__instance.gameObject);
            }

            [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
            [HarmonyFinalizer]
            private static void After(bool __state)
            {
                HittingNow = __state;
            }
        }
    }
}
