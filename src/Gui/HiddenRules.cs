using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>Adds to a fire's hover text whether an idle viking
    /// would tend it.</summary>
    internal static class HiddenRules
    {
        /// <summary>The fire-tending line on a colony's own fire he
        /// has the feeding of, down to the ten a bout brings. None
        /// on a magic fire, on another colony's, or while the colony
        /// does not let him tend.</summary>
        internal static string FireLine(Fireplace fire)
        {
            // No line when tending or free time is switched off, or when the fire never needs fuel
            // or has no fuel item.
            if (fire == null || !ColonyConfig.TendFires.Value ||
                !ColonyConfig.FreeTime.Value ||
                fire.m_infiniteFuel ||
                fire.m_fuelItem == null)
                return "";
            string colony = ColonyAreas.ColonyAt(
                fire.transform.position);
            // The fire must both stand in the colony and be one of the colony's own fires that can
            // be tended.
            if (string.IsNullOrEmpty(colony) ||
                !ColonyPlaces.Fires(colony)
                    .Any(f => f.Fire == fire))
                return "";
            Vector3 at = fire.transform.position;
            // Takes the distance to the nearest valid hall or job building of this colony. With
            // none, float.MaxValue is passed to Tends as "far from town".
            float toTown = ColonyBuilding.All
                .Where(b => b != null && b.IsValid &&
                    b.ColonyId == colony &&
                    (b.IsTownHall ||
                        !string.IsNullOrEmpty(b.Type?.JobId)))
                .Select(b => Utils.DistanceXZ(
                    b.transform.position, at))
                .DefaultIfEmpty(float.MaxValue).Min();
            if (!FreeTimeRules.Tends(true, true, false, toTown))
                return "";
            return string.Format(
                Localization.instance.Localize(
                    "$vc_fire_tended"),
                Localization.instance.Localize(
                    fire.m_fuelItem.m_itemData.m_shared.m_name),
                10);
        }

        [HarmonyPatch]
        private static class FireHoverHook
        {
            [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
            [HarmonyPostfix]
            private static void AddLine(Fireplace __instance,
                ref string __result)
            {
                string line = FireLine(__instance);
                // An empty line leaves the game's hover text untouched; otherwise the line is
                // appended smaller, on a line of its own.
                if (line.Length > 0)
                    __result += "\n<size=80%>" + line + "</size>";
            }
        }
    }
}
