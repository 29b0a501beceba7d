/*
 * Harmony patches that turn interactions with colony buildings into the colony's own windows. A
 * prefix on Player.Interact opens the town hall or hut window for Shift and E. A prefix on
 * Container.Interact does the same for an alt press on the building's container, and the
 * container's hover text gains status lines and a Shift and E hint. A crafting station on a colony
 * building forwards its interaction, hover text and hover name to the building's container, so the
 * container patches also govern the station, and using an item on it is refused.
 */
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

internal static class BuildingInteractPatches
{
    /// <summary>
    /// Harmony id of the other mod that these patches are ordered against through HarmonyBefore and
    /// HarmonyAfter.
    /// </summary>
    internal const string MyLittleUI = "examplemodder.MyLittleUI";

    /// <summary>
    /// Gives the Container on the station's own GameObject when that object also has a
    /// ColonyBuilding, and null otherwise; each station patch below falls back to the game's code
    /// on null.
    /// </summary>
    private static Container ColonyContainer(CraftingStation station) =>
        station.GetComponent<ColonyBuilding>() != null ? station.GetComponent<Container>() : null;

    /// <summary>
    /// Shift and E on a colony building opens the colony's own window instead of the game's interaction.
    /// Runs before MyLittleUI, so its window doesn't open over this one.
    /// </summary>
    [HarmonyPatch]
    private static class PlayerInteractHook
    {
        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(MyLittleUI)]
        private static bool Interact(Player __instance, GameObject go, bool hold, bool alt)
        {
            // With no target object there is nothing to check, so the game's interaction runs as
            // usual.
            if (go == null)
            {
                return true;
            }

            var building = go.GetComponentInParent<ColonyBuilding>();
            // True only when the nearest Interactable above the clicked object sits on the
            // building's own GameObject, so an interactable child of the building is not taken as
            // the building itself.
            bool clickedBuilding = building != null && 
                                                go.GetComponentInParent<Interactable>() is Component interactable &&
                                                interactable.gameObject == building.gameObject;
            if (!ShiftE.OpensWindow(alt, hold,
                    local: __instance == Player.m_localPlayer,
                    buildingComplete: building != null,
                    overBuilding: clickedBuilding,
                    inAttack: __instance.InAttack(),
                    inDodge: __instance.InDodge()))
            {
                // Returning true lets Player.Interact and any later prefixes run unchanged.
                return true;
            }

            if (building.IsTownHall)
            {
                Windows.TownHall.Open(building);
            }
            else
            {
                Windows.Hut.Open(building);
            }

            // Returning false skips Player.Interact, so the game's own interaction doesn't also
            // fire after the window opens.
            return false;
        }
    }

    [HarmonyPatch]
    private static class InteractHook
    {
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(MyLittleUI)]
        private static bool Interact(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only a press with alt held and without hold, made by the local player, is taken;
            // every other press reaches the game's Container.Interact.
            if (!(alt && !hold) || character != Player.m_localPlayer)
            {
                return true;
            }

            var building = __instance.GetComponent<ColonyBuilding>();
            if (building == null)
            {
                return true;
            }

            if (building.IsTownHall)
            {
                Windows.TownHall.Open(building);
            }
            else
            {
                Windows.Hut.Open(building);
            }

            // Because the original method is skipped, __result is what tells the caller the
            // interaction was handled.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    private static class HoverTextHook
    {
        /// <summary>
        /// As the last postfix, running after MyLittleUI's, this edits the finished hover text,
        /// including whatever other postfixes added.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(MyLittleUI)]
        private static void HoverText(Container __instance, ref string __result)
        {
            var building = __instance.GetComponent<ColonyBuilding>();
            if (building == null)
            {
                return;
            }

            // At most one status line is added. A hut with no colony id gets the
            // build-near-a-town-hall warning, and a town hall gets its level when hall levels are
            // on. A hut with grace days left gets the countdown, with the singular token when
            // exactly one day is left.
            if (!building.IsTownHall && string.IsNullOrEmpty(building.ColonyId))
            {
                __result += Localization.instance.Localize("\n<color=orange>$vc_build_near_town_hall</color>");
            }
            else if (building.IsTownHall && ColonyConfig.HallLevels.Value)
            {
                __result += "\n" + string.Format(Localization.instance.Localize("$vc_hall_level_hover"),
                                                 building.Level, 5);
            }
            else if (!building.IsTownHall && building.GraceDaysLeft > 0)
            {
                __result += "\n<color=orange>" + string.Format(
                                Localization.instance.Localize(building.GraceDaysLeft == 1 ? "$vc_hall_gone_grace_one" : "$vc_hall_gone_grace"),
                                building.GraceDaysLeft) + "</color>";
            }

            // Drops the game's rename row, which uses the same key.
            __result = HoverLines.WithoutKeyLine(__result, Localization.instance.Localize("$hud_rename"),
                                                 Localization.instance.Localize("$KEY_AltPlace"));

            // Shift and E, named through the game's key bindings, so a rebind shows in the text.
            __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vc_manage");
        }
    }

    /// <summary>
    /// A crafting station on a colony building hands its interaction to the building's container.
    /// </summary>
    [HarmonyPatch]
    private static class StationInteractHook
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        [HarmonyPrefix]
        private static bool StationInteract(CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
        {
            Container container = ColonyContainer(__instance);
            if (container == null)
            {
                return true;
            }
            // The station's call goes through Container.Interact, so InteractHook's prefix also
            // sees it, and an alt press on the station opens the colony window.
            __result = container.Interact(user, repeat, alt);
            return false;
        }
    }

    [HarmonyPatch]
    private static class StationUseItemHook
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UseItem))]
        [HarmonyPrefix]
        private static bool StationUseItem(CraftingStation __instance, ref bool __result)
        {
            if (ColonyContainer(__instance) == null)
            {
                return true;
            }

            // Using an item on the station is refused.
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
            // The container's hover text stands for the station's.
            Container container = ColonyContainer(__instance);
            if (container == null)
            {
                return true;
            }
            // Because the container's GetHoverText is patched too, the station shows the same
            // status lines and Shift and E hint.
            __result = container.GetHoverText();
            return false;
        }
    }

    [HarmonyPatch]
    private static class StationHoverNameHook
    {
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverName))]
        [HarmonyPrefix]
        private static bool StationHoverName(CraftingStation __instance, ref string __result)
        {
            Container container = ColonyContainer(__instance);
            if (container == null)
            {
                return true;
            }
            __result = container.GetHoverName();
            return false;
        }
    }
}
