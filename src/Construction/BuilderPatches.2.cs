/*
 * Harmony prefixes that let BuildSwing decide two things for a non-player citizen during an
 * attack: whether the citizen gets root motion and whether the game's melee hit runs. A third
 * prefix reports removed pieces to the ConstructionModule of the site they belong to. A Harmony
 * prefix that returns false skips the game's method, so each bool prefix returns the negation of
 * BuildSwing's answer.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // A citizen swinging a tool: whether he keeps his root motion and whether
    // the game's own melee hit runs is left to BuildSwing.
    [HarmonyPatch]
    internal static class BuilderPatches
    {
        private static bool IsBuilder(Citizen citizen)
        {
            // A null citizen gives false before Record is read, and the job must equal "builder"
            // exactly.
            return citizen != null && citizen.Record.Job == "builder";
        }

        [HarmonyPatch(typeof(Character), "AddRootMotion")]
        [HarmonyPrefix]
        private static bool AddRootMotion(Character __instance)
        {
            // Outside an attack, or for the player, the game applies root motion as usual.
            if (!__instance.InAttack() || __instance.IsPlayer())
            {
                return true;
            }
            var citizen = __instance.GetComponent<Citizen>();
            // BuildSwing gets citizen presence and builder status as separate flags; a true answer
            // skips AddRootMotion, so the swinging character is not moved.
            return !BuildSwing.StaysPutWhileSwinging(citizen != null, IsBuilder(citizen));
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPrefix]
        private static bool DoMeleeAttack(Humanoid ___m_character)
        {
            // With no attacker, or with the player attacking, the game's own hit always runs.
            if (___m_character == null || ___m_character.IsPlayer())
            {
                return true;
            }
            var citizen = ___m_character.GetComponent<Citizen>();
            return !BuildSwing.SkipsGameHit(citizen != null, IsBuilder(citizen));
        }

        // A removed piece that belongs to a site is reported to that site's
        // ConstructionModule.
        [HarmonyPatch(typeof(WearNTear), "Remove")]
        [HarmonyPrefix]
        private static void Remove(WearNTear __instance)
        {
            if (__instance == null)
            {
                return;
            }
            string site = PiecePlacer.SiteOf(__instance.gameObject);
            // An empty site id means the piece belongs to no site, so nothing is reported.
            if (site.Length == 0)
            {
                return;
            }
            foreach (var module in ConstructionModule.All)
            {
                if (module != null && module.IsValid && module.Building != null
                    && module.Building.Id == site)
                {
                    module.ReportRemoved(__instance.GetComponent<Piece>());
                    // Only the first matching module is told; the prefix returns void, so the
                    // removal itself always goes ahead.
                    return;
                }
            }
        }
    }
}
