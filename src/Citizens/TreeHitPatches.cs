/*
 * Intercepts damage arriving on a character. For a settler this client owns, hit by a tree or an
 * impact as SettlerSafety judges it, the prefix either drops the hit and logs a close call with
 * its full damage, or stores the settler's health so the postfix can log the real loss.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Citizens;

// Tree and impact hits on a settler: ignored when settlers are set to be safe from trees, and
// recorded as a close call either way.
[HarmonyPatch]
internal static class TreeHitPatches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix]
    private static bool Before(Character __instance, HitData hit, out float __state)
    {
        // A negative state marks every early return, so the postfix skips those hits.
        __state = -1f;
        if (hit == null || !__instance.IsOwner() || __instance.IsDead()) return true;
        if (__instance.GetComponent<Citizen>() is not { } citizen) return true;
        bool tree = hit.m_hitType == HitData.HitType.Tree;
        if (!SettlerSafety.IsTreeHit(tree, hit.m_hitType == HitData.HitType.Impact, hit.HaveAttacker()))
            return true;
        if (SettlerSafety.IgnoresHit(ColonyConfig.SettlersSafeFromTrees.Value, tree,
                hit.m_hitType == HitData.HitType.Impact, hit.HaveAttacker()))
        {
            SettlerDeaths.CloseCall(citizen, hit.GetTotalDamage(), blocked: true, __instance.GetHealth());
            // Returning false skips RPC_Damage, so the settler takes none of the hit.
            return false;
        }
        __state = __instance.GetHealth();
        return true;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPostfix]
    private static void After(Character __instance, float __state)
    {
        if (__state < 0f) return;
        var citizen = __instance.GetComponent<Citizen>();
        float health = __instance.GetHealth();
        // Example: health 100 before and 70 after logs a 30-point loss.
        if (citizen != null) SettlerDeaths.CloseCall(citizen, __state - health, blocked: false, health);
    }

}
