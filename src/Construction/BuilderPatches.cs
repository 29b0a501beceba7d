/*
 * Harmony prefixes decide on each call whether the game's own code runs for settlers: returning
 * false skips the original, and true lets it run. Players and characters without a Citizen always
 * fall through to the game. Root motion and melee hits are filtered by leisure, pose, combat and
 * the build swing rules. Piece removal always goes ahead and only gains side effects: door
 * bookkeeping, house rescans and a report to the owning construction site.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Harmony patches that keep the game's own root motion and melee hits off citizens, and that tell
    /// construction sites when one of their pieces is removed.
    /// </summary>
    internal static class BuilderPatches
    {
        /// <summary>Whether the citizen works as a builder.</summary>
        private static bool IsBuilder(Citizen citizen)
        {
            // A null citizen counts as not a builder, so callers can pass a missing Citizen
            // straight through.
            return citizen != null && citizen.Record.Job == "builder";
        }

        /// <summary>
        /// Root motion is only applied to a citizen during a real attack, and not while a pose, a pastime or a
        /// builder's swing keeps it in place.
        /// </summary>
        [HarmonyPatch]
        private static class AddRootMotionHook
        {
            [HarmonyPatch(typeof(Character), "AddRootMotion")]
            [HarmonyPrefix]
            private static bool AddRootMotion(Character __instance)
            {
                if (__instance.IsPlayer())
                {
                    return true;
                }
                Citizen citizen = __instance.GetComponent<Citizen>();
                // Only characters that carry a Citizen component are filtered; everyone else keeps
                // the game's behaviour.
                if (citizen == null)
                {
                    return true;
                }

                // Without an attack behind it the animation's root motion would move the citizen about.
                if (!__instance.InAttack())
                {
                    return false;
                }

                // A held pose or a pastime that stays put keeps the citizen in place, as does a builder's swing.
                SettlerPose pose = citizen.GetComponent<SettlerPose>();
                FreeTimeRoutine leisure = citizen.GetComponent<CitizenAI>()?.FreeTimeState;
                // The two true flags are fixed here. The pastime falls back to none when the
                // settler has no free-time routine, and posed means any pose other than none.
                if (PastimeRules.StaysPut(true, true,
                    leisure != null ? leisure.CurrentPastime : Pastime.None,
                    pose != null && pose.Current != SettlerPose.Kind.None))
                {
                    return false;
                }
                // Past that point, root motion is skipped exactly when the swing rules say a
                // builder stays put; non-builders are passed in as such.
                return !BuildSwing.StaysPutWhileSwinging(true, IsBuilder(citizen));
            }
        }

        /// <summary>
        /// Skips the game's melee hit for a citizen at leisure, and otherwise wherever the build swing rules say
        /// the game's hit is not wanted.
        /// </summary>
        [HarmonyPatch]
        private static class DoMeleeAttackHook
        {
            [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
            [HarmonyPrefix]
            private static bool DoMeleeAttack(Humanoid ___m_character)
            {
                // A missing attacker or a player always gets the game's hit.
                if (___m_character == null || ___m_character.IsPlayer())
                {
                    return true;
                }
                Citizen citizen = ___m_character.GetComponent<Citizen>();

                // A citizen at leisure does no hitting at all.
                FreeTimeRoutine leisure = citizen != null ? citizen.GetComponent<CitizenAI>()?.FreeTimeState : null;
                if (leisure != null && leisure.CurrentPastime != Pastime.None)
                {
                    return false;
                }
                // Fighting means the settler's AI holds a fight target. A humanoid without a
                // Citizen passes false for the citizen, builder and fighting flags, so its result
                // rests on the swing rules alone.
                bool fighting = citizen != null && citizen.GetComponent<CitizenAI>()?.FightTarget != null;
                return !BuildSwing.SkipsGameHit(citizen != null, IsBuilder(citizen), fighting);
            }
        }

        /// <summary>
        /// A piece being removed notes changed doors, asks nearby houses to rescan, and reports the removal to the
        /// construction site the piece belongs to.
        /// </summary>
        [HarmonyPatch]
        private static class RemoveHook
        {
            [HarmonyPatch(typeof(WearNTear), "Remove")]
            [HarmonyPrefix]
            private static void Remove(WearNTear __instance)
            {
                // The door check carries its own null test, so it can run ahead of the general
                // guard below.
                if (__instance != null && __instance.GetComponent<Door>() != null)
                {
                    HousePlacing.DoorsChanged();
                }
                if (__instance == null)
                {
                    return;
                }
                // Houses near the piece rescan, with the prefab name given as the reason.
                HouseGather.AskRescansAt(__instance.transform.position, "removed " + Utils.GetPrefabName(__instance.gameObject));
                string building = PiecePlacer.SiteOf(__instance.gameObject);
                // An empty site id means the piece belongs to no construction site, so no report
                // is made.
                if (building.Length == 0)
                {
                    return;
                }
                // Only the first valid site whose building id matches is told. Because the prefix
                // returns void, the game's removal always proceeds.
                foreach (ConstructionModule site in ConstructionModule.All)
                {
                    if (site != null && site.IsValid && site.Building != null
                        && site.Building.Id == building)
                    {
                        site.ReportRemoved(__instance.GetComponent<Piece>());
                        return;
                    }
                }
            }
        }
    }
}
