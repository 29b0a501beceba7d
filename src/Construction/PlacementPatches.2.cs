/*
 * Hooks the game's piece placement for the local player. While a building ghost is shown, it is
 * lifted by a chosen offset, measured by the site preview and marked invalid on a red site. When a
 * piece is placed, field markers and memorial stones are checked against colony ownership, and
 * huts are measured again with enforcement on, using the same offset. The crosshair hover text
 * then carries the site text and the creative-placing line. RegisterKeys has to run before the
 * raise and lower keys do anything, since ReadKeys returns early while s_raise is null.
 */
using System;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using Object = UnityEngine.Object;

namespace VikingColonies.Construction
{
    internal static class PlacementPatches
    {
        /// <summary>
        /// Reflection handles into Player's private placement state: the ghost object and its
        /// placement status.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// Invoked with false to turn the ghost invalid when the site is red.
        /// </summary>
        private static readonly MethodInfo s_setValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly PlacementOffset s_offset = new();
        private static readonly GhostLift s_lift = new();
        /// <summary>
        /// Null until RegisterKeys runs.
        /// </summary>
        private static ButtonConfig s_raise, s_lower;

        /// <summary>Registers the keys that raise and lower a hut's ghost.</summary>
        public static void RegisterKeys()
        {
            s_raise = new ButtonConfig
            {
                Name = "vc_raise_hut",
                Config = ColonyConfig.RaiseHutKey,
                HintToken = "$vc_key_raise",
            };
            s_lower = new ButtonConfig
            {
                Name = "vc_lower_hut",
                Config = ColonyConfig.LowerHutKey,
                HintToken = "$vc_key_lower",
            };
            // Both buttons are added under the same mod id; ReadKeys later looks them up by their
            // Name.
            InputManager.Instance.AddButton("welvobex.vikingcolonies", s_raise);
            InputManager.Instance.AddButton("welvobex.vikingcolonies", s_lower);
            CreativePlacing.RegisterKeys();
        }

        /// <summary>The frame the keys were last read in, so they are read at most once a frame.</summary>
        private static int s_keysFrame = -1;
        private static void ReadKeys()
        {
            // The raise and lower steps apply at most once per frame, even if this is reached more
            // than once in a frame.
            if (Time.frameCount == s_keysFrame || s_raise == null) return;
            s_keysFrame = Time.frameCount;
            if (ZInput.GetButtonDown(s_raise.Name)) s_offset.Raise();
            if (ZInput.GetButtonDown(s_lower.Name)) s_offset.Lower();
        }

        /// <summary>
        /// Checks a placement when the player places a piece: a field marker or a memorial stone
        /// must not go on someone else's colony, only one memorial stone is allowed per colony, and
        /// a hut (other than the town hall) is refused when its site is red.
        /// </summary>
        [HarmonyPatch]
        private static class BeforeTryPlacePieceHook
        {
            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPrefix]
            private static bool BeforeTryPlacePiece(Player __instance, Piece piece, ref bool __result)
            {
                // Only the local player's placements are checked. Returning true lets the game's
                // own TryPlacePiece run unchanged.
                if (__instance != Player.m_localPlayer || piece == null) return true;
                var type = BuildingTypes.ByPrefab(Utils.GetPrefabName(piece.gameObject));
                var ghost = s_ghost(__instance);

                // noted before any of the refusals below
                if (type != null && ghost != null && ghost.activeSelf) CreativePlacing.NotePlacing(type, ghost.transform.position);

                // A refusal sets __result to false and returns false, so the original method is
                // skipped and the caller sees a failed placement.
                if (Utils.GetPrefabName(piece.gameObject) == "vc_field_marker"
                    && ghost != null && ghost.activeSelf)
                {
                    var at = ghost.transform.position;
                    var o = SiteScanner.ColonyFor(at);
                    if (ColonyPermissions.LocalMayBuildAt(o, at))
                        return true;
                    Log.Info($"Placing a field marker at {at}: refused, someone else's colony");
                    __instance.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("$vc_site_red_not_yours"));
                    __result = false;
                    return false;
                }

                // a colony has at most one memorial stone
                if (Utils.GetPrefabName(piece.gameObject) == "vc_memorial"
                    && ghost != null && ghost.activeSelf)
                {
                    var at = ghost.transform.position;
                    var o = SiteScanner.ColonyFor(at);
                    // Ownership is checked first, then the one-stone rule. MayRaise gets the
                    // colony's id, or null when ColonyFor finds none, along with the colony ids of
                    // every existing memorial stone.
                    var refusal = !ColonyPermissions.LocalMayBuildAt(o, at) ? "$vc_site_red_not_yours"
                                : !MemorialRules.MayRaise(o?.ColonyId, MemorialStone.All.Select(s => s.ColonyId))
                                ? "$vc_memorial_one"
                                : null;
                    if (refusal == null) return true;
                    Log.Info($"Placing a memorial stone at {at}: refused ({refusal})");
                    __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refusal));
                    __result = false;
                    return false;
                }

                // The town hall, pieces that are not buildings, and a hidden ghost skip the site
                // check.
                if (type == null || type.Id == "townhall"
                    || ghost == null || !ghost.activeSelf) return true;

                // the same measurement the ghost shows, taken here with enforcement on
                SitePreview.Update(type, ghost, s_offset.Value, true);
                // Verdict and Findings are read only after the enforcing Update. A null verdict is
                // not Red, so placement then goes ahead; the log uses ?. for the same reason.
                var verdict = SitePreview.Verdict;
                var why = SitePreview.Findings;
                Log.Info($"Placing a {type.Id} at {ghost.transform.position} (raised {s_offset.Value:+0.00;-0.00} m): {verdict?.Colour} {verdict?.Red}"
                    + (why == null ? "" : $"; floor {why.Floor:0.00}, design reaches {why.ReachBelow:0.00} below it, ground {why.Natural:0.00}, flattened to {why.Target:0.00}"));
                if (verdict?.Colour != SiteColour.Red) return true;

                __instance.Message(MessageHud.MessageType.Center, SiteText.Describe(verdict, 0f));
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// After the game moves the placement ghost: lifts a hut's ghost by the chosen offset,
        /// updates the site preview, and marks the ghost invalid when the site is red.
        /// </summary>
        [HarmonyPatch]
        private static class AfterUpdatePlacementGhostHook
        {
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            [HarmonyPostfix]
            private static void AfterUpdatePlacementGhost(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var selected = __instance.GetSelectedPiece();
                // The offset is chosen per selected piece name, with "" when nothing is selected.
                s_offset.Select(selected != null ? selected.name : "");
                var type = selected != null ? BuildingTypes.ByPrefab(Utils.GetPrefabName(selected.gameObject)) : null;
                var ghost = s_ghost(__instance);
                // Creative placing gets the building type and ghost position only while a building
                // ghost is shown in place mode; otherwise it gets null and the zero vector.
                var primary = type != null && ghost != null && ghost.activeSelf && __instance.InPlaceMode();

                CreativePlacing.Update(
                    primary ? type : null,
                    primary ? ghost.transform.position : Vector3.zero);

                // Leaving hut placement clears the preview and forgets the lift state, so the next
                // hut ghost starts fresh.
                if (type == null || type.Id == "townhall"
                    || ghost == null || !ghost.activeSelf || !__instance.InPlaceMode())
                {
                    SitePreview.Clear();
                    s_lift.Forget();
                    return;
                }

                // Keys are read only on this path, so raising and lowering works only while a
                // hut's ghost is shown.
                ReadKeys();

                // the ghost is lifted by the chosen offset; a red site keeps the game from placing it
                ghost.transform.position = CoreVectors.U(s_lift.Lift(CoreVectors.V(ghost.transform.position), s_offset.Value));
                SitePreview.Update(type, ghost, s_offset.Value, false);
                // Only a Valid status is turned down; an Invalid or other status the game already
                // set is left alone. The status field and the ghost-valid call are both set so
                // that they agree.
                if (SitePreview.Verdict is { Colour: SiteColour.Red } && s_status(__instance) == Player.PlacementStatus.Valid)
                {
                    s_status(__instance) = Player.PlacementStatus.Invalid;
                    s_setValid.Invoke(__instance, new object[] { false });
                }
            }
        }

        [HarmonyPatch]
        private static class AfterUpdateCrosshairHook
        {
            [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
            [HarmonyPostfix]
            private static void AfterUpdateCrosshair(Hud __instance)
            {
                // Nothing to write into when the hover label is missing.
                if (__instance.m_hoverName == null) return;
                // The site text counts only while the preview is active, and a null text counts as
                // empty.
                var site = SitePreview.Active ? SitePreview.Text ?? "" : "";
                var view = CreativePlacing.Line();
                if (site.Length == 0 && view.Length == 0) return;
                // With both texts present the result is site, newline, view. With one present,
                // only that one is shown. With both empty the method has already returned, so the
                // game's own hover text stays.
                __instance.m_hoverName.text = site.Length == 0 ? view
                                            : view.Length == 0 ? site
                                            : site + "\n" + view;
            }
        }
    }
}
