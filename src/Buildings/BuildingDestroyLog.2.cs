using HarmonyLib;
using UnityEngine;

namespace VikingColonies.Buildings
{
    /// <summary>
    /// Logs every colony building that is destroyed, and whether it was removed with the hammer
    /// or broken, by which hit type and by whom.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class BuildingDestroyLog
    {
        private static void Prefix(WearNTear __instance, HitData hitData)
        {
            ColonyBuilding building = __instance.GetComponent<ColonyBuilding>();
            if (building == null)
            {
                return;
            }
            string how = hitData == null
                ? "removed with the hammer"
                : string.Format("broke ({0}{1})", hitData.m_hitType, By(hitData));
            Log.Event(building.TypeId + " " + building.Id + " destroyed: " + how);
        }

        private static string By(HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (attacker == null)
            {
                return "";
            }
            return " by " + attacker.GetHoverName();
        }
    }
}
