/*
 * Harmony hooks send the alternate-key use (shift + E) on a colony building to the Town Hall or
 * hut window, and make a crafting station on a colony building act through that building's
 * container. The player-level prefix runs first and asks Core.ShiftE whether this press opens a
 * window. The container prefix covers the same key when the game calls Container.Interact
 * directly. The station hooks find the container through ColonyContainer and hand it the interact,
 * hover text and hover name, so the station's own code never runs for a colony building. Each
 * prefix returns false to skip the game's method and true to leave it untouched.
 */
namespace VikingColonies.Gui;

using HarmonyLib;
using UnityEngine;

/// <summary>
/// What shift + E does against a colony building: it opens the building's
/// window, the Town Hall's or the hut's. A crafting station on a colony
/// building answers through that building's container, and its hover shows
/// the colony's lines and the manage key.
/// </summary>
internal static class BuildingInteractPatches
{
    /// <summary>
    /// Harmony ID of another set of patches. The prefixes here are ordered before it and the hover
    /// postfix after it, so its hover changes are already in the text when these lines are
    /// rewritten.
    /// </summary>
    internal const string MyLittleUI = "shudnal.MyLittleUI";

    /// <summary>
    /// The container of a crafting station that sits on a colony building, or
    /// null when the station is not a colony building's.
    /// </summary>
    private static Container? ColonyContainer(CraftingStation station) =>
        station.GetComponent<Buildings.ColonyBuilding>() != null
            ? station.GetComponent<Container>()
            : null;

    /// <summary>
    /// The player's shift + E on a colony building opens its window before the
    /// game hands the interaction to the thing under the cursor. A plain tap
    /// leaves it alone, and so does an attack or a dodge.
    /// </summary>
    [HarmonyPatch]
    private static class PlayerInteractHook
    {
        /// <summary>
        /// First priority plus HarmonyBefore let this prefix see the press before other prefixes
        /// that could consume it.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(MyLittleUI)]
        private static bool Interact(Player __instance, GameObject go, bool hold, bool alt)
        {
            // A null target means nothing is under the cursor, and the game's method handles that
            // case.
            if (go == null) { return true; }
            var colony = go.GetComponentInParent<VikingColonies.Buildings.ColonyBuilding>();
            // The nearest Interactable above the hit object. The fifth flag is true only when that
            // interactable sits on the colony building's own GameObject rather than on some other
            // object.
            var target = go.GetComponentInParent<Interactable>() as Component;
            // OpensWindow gets the raw alt and hold flags, whether this is the local player,
            // whether a colony building was found, whether it is the interaction target, and the
            // attack and dodge states. A false answer lets the game carry on.
            if (!VikingColonies.Core.ShiftE.OpensWindow(
                    alt, hold,
                    __instance == Player.m_localPlayer,
                    colony != null,
                    colony != null && target != null && target.gameObject == colony.gameObject,
                    __instance.InAttack(), __instance.InDodge()))
            {
                return true;
            }
            // Reached only after OpensWindow returned true. colony is used without a null check,
            // so that answer must be false whenever no colony building was found.
            if (colony!.IsTownHall) { Windows.TownHall.Open(colony); }
            else { Windows.Hut.Open(colony); }
            // Returning false skips Player.Interact, so the building's own interactable never
            // receives this press.
            return false;
        }
    }

    [HarmonyPatch]
    private static class InteractHook
    {
        /// <summary>
        /// Covers shift + E when Container.Interact is called directly. Only a single alternate-key
        /// press by the local player opens the window, never a hold, and only on a container that
        /// carries a ColonyBuilding.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(MyLittleUI)]
        private static bool Interact(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold || character != Player.m_localPlayer)
            {
                return true;
            }
            var building = __instance.GetComponent<VikingColonies.Buildings.ColonyBuilding>();
            if (building == null) { return true; }
            if (building.IsTownHall) { Windows.TownHall.Open(building); }
            else { Windows.Hut.Open(building); }
            // Setting __result to true reports the press as handled. Because the prefix returns
            // false, the container's own inventory is not opened.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    private static class HoverTextHook
    {
        /// <summary>
        /// Last priority and HarmonyAfter put this postfix at the end, so the key line is appended
        /// to the final text.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(MyLittleUI)]
        private static void HoverText(Container __instance, ref string __result)
        {
            var building = __instance.GetComponent<VikingColonies.Buildings.ColonyBuilding>();
            if (building == null) { return; }
            // At most one of three status lines is added. An unlinked hut gets the build-near-hall
            // warning. A hall gets its level out of 5 when hall levels are on. A linked hut with
            // grace days left gets the countdown.
            if (!building.IsTownHall && string.IsNullOrEmpty(building.ColonyId))
            {
                __result += Localization.instance.Localize("\n<color=orange>$vc_build_near_town_hall</color>");
            }
            else if (building.IsTownHall && VikingColonies.Config.ColonyConfig.HallLevels.Value)
            {
                __result += "\n" + VikingColonies.Config.Words.Format(
                    "$vc_hall_level_hover", building.Level, 5);
            }
            else if (!building.IsTownHall && building.GraceDaysLeft > 0)
            {
                __result += "\n<color=orange>" + VikingColonies.Config.Words.Count(
                    "$vc_hall_gone_grace", building.GraceDaysLeft) + "</color>";
            }
            /// The hover may carry a Rename line paired with the alternate-key
            /// hint. A hut's shift+E answers with its colony window, so that
            /// line is dropped and the manage line is added instead.
            __result = VikingColonies.Core.HoverLines.WithoutKeyLine(
                __result,
                Localization.instance.Localize("$hud_rename"),
                Localization.instance.Localize("$KEY_AltPlace"));
            // The manage hint is always appended last, whichever branch ran, and the Town Hall
            // gets it too.
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vc_manage");
        }
    }

    [HarmonyPatch]
    private static class StationInteractHook
    {
        /// <summary>
        /// The press is forwarded to the container's Interact with the same repeat and alt flags.
        /// That call goes through InteractHook, so shift + E on the station opens the colony window
        /// as well.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        [HarmonyPrefix]
        private static bool StationInteract(
            CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
        {
            var inventory = ColonyContainer(__instance);
            if (inventory == null) { return true; }
            __result = inventory.Interact(user, repeat, alt);
            return false;
        }
    }

    [HarmonyPatch]
    private static class StationUseItemHook
    {
        /// <summary>
        /// Using an item on a colony's crafting station does nothing.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UseItem))]
        [HarmonyPrefix]
        private static bool StationUseItem(CraftingStation __instance, ref bool __result)
        {
            if (ColonyContainer(__instance) == null) { return true; }
            // The original UseItem is skipped, and the caller sees the item as not used.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class StationHoverTextHook
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        [HarmonyPrefix]
        private static bool StationHoverText(CraftingStation __instance, ref string __result)
        {
            // The station shows the container's hover text, which HoverTextHook has already
            // extended with the colony line and the manage key.
            var inventory = ColonyContainer(__instance);
            if (inventory == null) { return true; }
            __result = inventory.GetHoverText();
            return false;
        }
    }

    [HarmonyPatch]
    private static class StationHoverNameHook
    {
        /// <summary>
        /// The hover name is the colony container's.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverName))]
        [HarmonyPrefix]
        private static bool StationHoverName(CraftingStation __instance, ref string __result)
        {
            var inventory = ColonyContainer(__instance);
            if (inventory == null) { return true; }
            __result = inventory.GetHoverName();
            return false;
        }
    }
}
