/*
 * A prefix and a finalizer wrap Humanoid.UpdateEquipmentStatusEffects. The prefix saves a
 * citizen's chest, leg, helmet and shoulder items in Harmony's state and clears those marked as
 * outfit, and the finalizer puts all four back. The game's effect pass therefore never sees outfit
 * items, and because a finalizer runs even when the method throws, the slots are always restored.
 * Players and non-citizens get null state and are left untouched.
 */
using HarmonyLib;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// A citizen's outfit pieces are looks only: while the game reads a citizen's equipment
    /// effects they are taken off, and put back right after.
    /// </summary>
    internal static class OutfitPatches
    {
        [HarmonyPatch]
        private static class OutfitEffectsHook
        {
            [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
            [HarmonyPrefix]
            private static void LooksOff(Humanoid __instance, out ItemDrop.ItemData[] __state)
            {
                __state = null;
                if (__instance == null || __instance.IsPlayer() || __instance.GetComponent<Citizen>() == null)
                    return;
                // All four items are saved, outfit or not, so Back restores each slot exactly as
                // it was.
                __state = new[]
                {
                    s_chest(__instance), s_legs(__instance), s_helmet(__instance), s_shoulder(__instance)
                };
                if (IsLook(__state[0])) s_chest(__instance) = null;
                if (IsLook(__state[1])) s_legs(__instance) = null;
                if (IsLook(__state[2])) s_helmet(__instance) = null;
                if (IsLook(__state[3])) s_shoulder(__instance) = null;
            }

            [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
            [HarmonyFinalizer]
            private static void Back(Humanoid __instance, ItemDrop.ItemData[] __state)
            {
                // Null state means the prefix skipped this humanoid.
                if (__state == null || __instance == null) return;
                s_chest(__instance) = __state[0];
                s_legs(__instance) = __state[1];
                s_helmet(__instance) = __state[2];
                s_shoulder(__instance) = __state[3];
            }

            private static bool IsLook(ItemDrop.ItemData item)
            {
                string value;
                // Only the custom data key "vc_outfit" with the value "1" marks an item as looks
                // only.
                return item != null && item.m_customData.TryGetValue("vc_outfit", out value) && value == "1";
            }

            /// <summary>
            /// These field refs read and write Humanoid's private equipment slots by reference, so
            /// setting one changes the slot itself.
            /// </summary>
            private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_chest
                = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
            private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_legs
                = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
            private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_helmet
                = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
            private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_shoulder
                = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        }
    }
}
