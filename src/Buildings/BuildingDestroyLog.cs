/*
 * A Harmony prefix on WearNTear.Destroy, run while the piece still exists. It logs a colony
 * building's type and id with the cause, or a hit on a building site's piece or on a colony
 * marker; it logs no other piece.
 */
using HarmonyLib;
using VikingColonies.Construction;

namespace VikingColonies.Buildings;

// Logs why a colony building, a piece of a building site or a colony marker was destroyed.
[HarmonyPatch(typeof(WearNTear), "Destroy")]
internal static class BuildingDestroyLog
{
    private static void Prefix(WearNTear __instance, HitData hitData)
    {
        var building = __instance.GetComponent<ColonyBuilding>();
        if (building == null)
        {
            // The site is only looked up for hits; a null hit leaves it empty, so removals of site
            // pieces without a hit go unlogged.
            var site = hitData != null ? PiecePlacer.SiteOf(__instance.gameObject) : "";
            if (site.Length > 0)
            {
                Log.Info($"{Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position} of the site {site} broke ({hitData.m_hitType}{By(hitData)})");
                return;
            }
            if (hitData != null && BuildingSafetyPatches.IsColonyMarker(__instance))
                Log.Info($"{Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position}, a colony marker, broke ({hitData.m_hitType}{By(hitData)})");
            return;
        }
        // A null hit is read as a removal without damage.
        var how = hitData == null
            ? "removed with the hammer, or worn away (lost support, ash, lava, snow)"
            : $"broke ({hitData.m_hitType}{By(hitData)})";
        Log.Event(building.TypeId + " " + building.Id + " destroyed: " + how);
    }

    private static string By(HitData hit)
    {
        var attacker = hit.GetAttacker();
        return attacker != null ? " by " + attacker.GetHoverName() : "";
    }
}
