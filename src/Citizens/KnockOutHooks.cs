/*
 * Turns a settler's death into a knock-out while his colony's first days last, and keeps a downed
 * settler out of the fight. KnocksOut reads the flag from the town hall's ZDO and caches it per
 * colony for when the hall is not loaded. The CheckDeath prefix uses it to call KnockOutNow
 * instead of letting death run. Further Harmony patches refuse damage to a downed settler and drop
 * him from enemy tests. Others clear monster building targets the colony rule forbids, and turn
 * the local player's interaction with a downed settler into a request to help him up.
 */
using System.Collections.Generic;
using HarmonyLib;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Citizens
{
    // Through the first days a settler is knocked out rather than dying.
    internal static class KnockOutHooks
    {
        /// <summary>
        /// Incremented once for each knock-out started by the death hook.
        /// </summary>
        internal static int KnockOutsForTest;
        // While set, a downed man still counts as an enemy.
        internal static bool AsIfUp;
        private static readonly Dictionary<string, bool> s_over = new Dictionary<string, bool>();

        internal static void NoteFirstDays(string colonyId, bool over)
        { if (!string.IsNullOrEmpty(colonyId)) s_over[colonyId] = over; }

        internal static bool KnocksOut(string colonyId)
        {
            if (string.IsNullOrEmpty(colonyId)) return false;
            var hall = ColonyBuilding.FindTownHall(colonyId);
            var nv = hall != null ? hall.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid())
            {
                // Any positive stored value means the first days are over; the value read is also
                // cached.
                var over = nv.GetZDO().GetLong("vc_first_days_over", 0L) > 0L;
                NoteFirstDays(colonyId, over);
                return FirstDays.KnocksOut(over, true);
            }
            // With the hall not loaded, the last cached value decides, and a colony never seen
            // gives false.
            return s_over.TryGetValue(colonyId, out var last) && FirstDays.KnocksOut(last, true);
        }

        internal static bool IsDown(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            var cz = c.GetComponent<Citizen>();
            return cz != null && cz.Downed;
        }

        [HarmonyPatch]
        private static class DeathHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
            [HarmonyPrefix]
            private static bool KnockOutInstead(Character __instance)
            {
                // Returning true lets CheckDeath run as normal; only a living character at zero
                // health or below is considered.
                if (__instance == null || __instance.IsDead() || __instance.GetHealth() > 0f) return true;
                var cz = __instance.GetComponent<Citizen>();
                // Only the settler's owner knocks him out; on other peers, and for non-citizens,
                // death runs as usual.
                if (cz == null || !cz.IsOwner || !KnocksOut(cz.ColonyId)) return true;
                var ai = cz.GetComponent<CitizenAI>();
                if (ai == null) return true;
                // A man already down is held at health 1 and death is skipped, so reaching zero
                // again does not kill him.
                if (cz.Downed) { __instance.SetHealth(1f); return false; }
                ai.KnockOutNow();
                KnockOutsForTest++;
                return false;
            }
        }

        // A downed man cannot be damaged. The wound is refused, not written back.
        [HarmonyPatch]
        private static class DownBlockHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Spare(Character __instance) => !IsDown(__instance);

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool SpareApplied(Character __instance) => !IsDown(__instance);
        }

        // A downed man is nobody's enemy, and nobody is his.
        [HarmonyPatch]
        private static class NotAnEnemyHook
        {
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
            [HarmonyPostfix]
            private static void NotEnemy(Character a, Character b, ref bool __result)
            {
                // This only ever turns a true result to false, and never while AsIfUp is set.
                if (!__result || AsIfUp) return;
                if (IsDown(a) || IsDown(b)) __result = false;
            }
        }

        // A monster's building target is dropped when the colony's rule says it may not aim at it.
        [HarmonyPatch]
        private static class MonsterTargetHook
        {
            private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> s_static =
                AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
            [HarmonyPostfix]
            private static void After(MonsterAI __instance)
            {
                var target = s_static(__instance);
                // MonsterAims is told whether the target belongs to a ColonyBuilding.
                if (target != null && !ColonyChestHits.MonsterAims(target.GetComponent<ColonyBuilding>() != null))
                    s_static(__instance) = null;
            }
        }

        // Interacting with a man who has gone down helps him up instead.
        [HarmonyPatch]
        private static class HelpUpHook
        {
            [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
            [HarmonyPrefix]
            private static bool HelpUp(Player __instance, UnityEngine.GameObject go, bool hold, bool alt)
            {
                // Only a plain press by the local player is taken; held or alternate interactions
                // go through.
                if (go == null || hold || alt || __instance != Player.m_localPlayer) return true;
                var cz = go.GetComponentInParent<Citizen>();
                if (cz == null || !cz.Downed) return true;
                cz.AskHelpUp();
                // The interaction is taken, not let through.
                return false;
            }
        }
    }
}
