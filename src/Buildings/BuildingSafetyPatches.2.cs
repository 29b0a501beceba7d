using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Colony buildings and construction sites take no hits from the colony's own.
    ///
    /// A settler swings at the world like anyone else, so the hut it builds
    /// reads as something it can break. The town hall takes only the hits its
    /// own rule counts.
    /// </summary>
    [HarmonyPatch]
    internal static class BuildingSafetyPatches
    {
        /// <summary>Settler hits that this refused: counted only for the tests.</summary>
        internal static int SettlerHitsBlockedForTest;

        /// <summary>Whether landed hits are recorded for the tests.</summary>
        internal static bool TrackHitsForTest;

        /// <summary>
        /// Filled only while TrackHitsForTest is set; entries for destroyed pieces stay until
        /// StopTrackingForTest clears the map.
        /// </summary>
        private static readonly Dictionary<WearNTear, Character> s_lastHit = new Dictionary<WearNTear, Character>();

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        [HarmonyPrefix]
        private static bool Damage(WearNTear __instance, HitData hit)
        {
            // Returning true lets the game's own Damage run, so a null hit is left to it.
            if (hit == null) return true;

            // Settler hits are refused before any other rule, on every piece, not only colony
            // buildings.
            if (hit.HaveAttacker() && BuildingSafety.IgnoresSettlerHit(IsSettler(hit)))
            {
                SettlerHitsBlockedForTest++;
                return false;
            }

            bool lands = Lands(__instance, hit);
            if (lands && TrackHitsForTest && hit.HaveAttacker())
                s_lastHit[__instance] = hit.GetAttacker();
            // A Harmony prefix returning false skips the original Damage, so a refused hit does
            // nothing at all.
            return lands;
        }

        /// <summary>Whether a hit on this piece goes through.</summary>
        private static bool Lands(WearNTear piece, HitData hit)
        {
            ColonyBuilding building = piece.GetComponent<ColonyBuilding>();
            // The hall's rule is given only whether the attacker is a player; a refused hit stops
            // here before the general rules.
            if (building != null && building.IsTownHall && !TownHallHits.Counts(hit.GetAttacker() is Player))
                return false;

            // Only things the colony built or is building are ours to protect.
            bool counts = building != null || PiecePlacer.SiteOf(piece.gameObject).Length > 0;
            if (!counts) return true;

            // Tree falls, impacts and whether there was an attacker decide the rest for protected
            // pieces.
            return !BuildingSafety.IgnoresHit(
                hit.m_hitType == HitData.HitType.Tree,
                hit.m_hitType == HitData.HitType.Impact,
                hit.HaveAttacker());
        }

        /// <summary>The attacker of the last recorded hit on this piece, for the tests.</summary>
        internal static Character LastHitForTest(WearNTear piece)
        {
            if (piece == null || !s_lastHit.TryGetValue(piece, out Character attacker)) return null;
            return attacker;
        }

        internal static void StopTrackingForTest()
        {
            TrackHitsForTest = false;
            s_lastHit.Clear();
        }

        /// <summary>Whether the attacker is a settler.</summary>
        private static bool IsSettler(HitData hit)
        {
            Character attacker = hit.GetAttacker();
            // An attacker is a settler when it has a Citizen component.
            return attacker != null && attacker.GetComponent<Citizen>() != null;
        }
    }
}
