/*
 * Makes Character.IsAttached also return true for bodies SettlerPose holds on a seat or bed; a
 * true result from the game stays unchanged.
 */
using HarmonyLib;

namespace VikingColonies.Citizens
{
    [HarmonyPatch]
    internal static class SettlerPosePatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.IsAttached))]
        [HarmonyPostfix]
        private static void HeldIsAttached(Character __instance, ref bool __result)
        {
            if (!__result && SettlerPose.s_held.Count > 0 && SettlerPose.s_held.Contains(__instance))
                __result = true;
        }
    }
}
