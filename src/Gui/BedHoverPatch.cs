/*
 * Harmony postfix on Bed.GetHoverText: when ResidenceModule gives a hover line for the bed,
 * HoverLines.ForColonyBed rebuilds the game's text around that line. It also gets the localized
 * unclaimed and claim words and whether the bed waits for gear. A null line leaves other beds'
 * text as the game made it.
 */
using HarmonyLib;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    // A colony bed gets its own hover text: what the bed does for the colony.
    [HarmonyPatch]
    internal static class BedHoverPatch
    {
        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
        [HarmonyPostfix]
        private static void AfterHoverText(Bed __instance, ref string __result)
        {
            bool waitingForGear;
            string line = ResidenceModule.HoverLineOf(__instance, out waitingForGear);
            if (line != null)
            {
                __result = HoverLines.ForColonyBed(__result,
                    Localization.instance.Localize("$piece_bed_unclaimed"), line, waitingForGear,
                    Localization.instance.Localize("$piece_bed_claim"));
            }
        }
    }
}
