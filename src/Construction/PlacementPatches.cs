/*
 * Harmony patches on the local player's placing. Before a piece is placed, markers, work-area
 * posts, memorials and colony buildings are checked against colony ownership and site verdicts,
 * and bad spots are refused with a centre message; after a piece lands, rescans nearby are asked
 * for. Each ghost update picks the selected piece's offset, reads the raise and lower keys, keeps
 * the ghost's natural spot in s_natural, lifts the ghost and marks red sites invalid. The
 * crosshair hook then joins the site, keys, creative, camp and area-post lines into the hover
 * text. The placing prefix relies on the ghost, s_offset and s_natural that the last ghost update
 * left behind, and s_houseClick carries a green house placement from prefix to postfix.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    internal static class PlacementPatches
    {
        /// <summary>
        /// Field references read and write the Player's private ghost and placement status
        /// directly; the status reference is also assigned through, to turn a Valid status into
        /// Invalid on red sites.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> s_status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// Invoked by reflection with false right after the status is forced to Invalid, so both
        /// change together.
        /// </summary>
        private static readonly MethodInfo s_setValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        /// <summary>
        /// Null until RegisterKeys runs; while s_raise is null, ReadKeys does nothing.
        /// </summary>
        private static ButtonConfig s_raise;
        private static ButtonConfig s_lower;
        /// <summary>
        /// One offset shared by the ghost update, which lifts the ghost by it, and the placing
        /// prefix, which previews and logs with it.
        /// </summary>
        private static readonly PlacementOffset s_offset = new PlacementOffset();
        private static readonly GhostLift s_lift = new GhostLift();
        /// <summary>
        /// Starts at -1 so the very first frame's keys are read.
        /// </summary>
        private static int s_keysFrame = -1;
        /// <summary>
        /// Null whenever no colony building ghost is shown; the placing prefix then falls back to
        /// the ghost's own position.
        /// </summary>
        private static Vector3? s_natural;
        /// <summary>
        /// Set only when the prefix lets a green house placement through; the postfix consumes it
        /// and either marks the note used or clears it.
        /// </summary>
        private static bool s_houseClick;
        /// <summary>
        /// May be null if the method isn't found, so it is only ever called through a
        /// null-conditional invoke.
        /// </summary>
        private static readonly MethodInfo s_updateGhost =
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost");

        // The last answer a house placement got: "", "no ghost", "red <reason>" or "green".
        internal static string LastHouseAnswer { get; private set; } = "";

        /// <summary>
        /// Read-only view of s_natural; nothing outside this class can set it.
        /// </summary>
        internal static Vector3? NaturalForTest
        {
            get { return s_natural; }
        }

        /// <summary>
        /// Must run before the keys can do anything, since ReadKeys skips while s_raise is null;
        /// creative placing's own keys are registered here too.
        /// </summary>
        public static void RegisterKeys()
        {
            s_raise = new ButtonConfig
            {
                Name = "vc_raise_hut",
                Config = ColonyConfig.RaiseHutKey,
                HintToken = "$vc_key_raise"
            };
            s_lower = new ButtonConfig
            {
                Name = "vc_lower_hut",
                Config = ColonyConfig.LowerHutKey,
                HintToken = "$vc_key_lower"
            };
            InputManager.Instance.AddButton("welvobex.vikingcolonies", s_raise);
            InputManager.Instance.AddButton("welvobex.vikingcolonies", s_lower);
            CreativePlacing.RegisterKeys();
        }

        // The keys line last built, with the keys it was built for, so it is only rebuilt
        // when they change.
        private static KeyCode s_linedUp, s_linedDown;
        /// <summary>
        /// An empty line means none has been built yet, so the first call builds one even when both
        /// keys equal the cached defaults.
        /// </summary>
        private static string s_keysLine = "";

        // The hover line for the work-area post's ghost; it also shows where the post places first.
        private static string AreaPostLine()
        {
            // Returns an empty line unless the local player is in place mode with the work-area
            // post selected and its ghost active.
            Player local = Player.m_localPlayer;
            if (local == null || !local.InPlaceMode()) { return ""; }
            Piece piece = local.GetSelectedPiece();
            if (piece == null || Utils.GetPrefabName(piece.gameObject) != "vc_area_post") { return ""; }
            GameObject ghost = s_ghost.Invoke(local);
            if (ghost == null || !ghost.activeSelf) { return ""; }
            // Showing the post's look is a side effect of building the line, so it is refreshed
            // every time the crosshair updates.
            AreaPostLook.Show(ghost.transform,
                              AreaPost.PlacesFirst(ghost.transform.position, local.GetPlayerID()));
            return AreaPost.PlacingLine(ghost.transform.position, local.GetPlayerID());
        }

        // The raise and lower keys, named plainly, in the word bank's sentence:
        // "[F] / [Page Down]: raise or lower it".
        internal static string KeysLine()
        {
            KeyCode raise = ColonyConfig.RaiseHutKey.Value;
            KeyCode lower = ColonyConfig.LowerHutKey.Value;
            // Example: with the keys unchanged since the last build, the cached coloured line is
            // returned without formatting again.
            if (raise == s_linedUp && lower == s_linedDown && s_keysLine.Length > 0)
            {
                return s_keysLine;
            }
            string up = KeyNames.Plain(raise.ToString());
            string down = KeyNames.Plain(lower.ToString());
            string line;
            // Words.Format may throw FormatException when the word bank has no usable entry; the
            // English fallback keeps the same two slots.
            try
            {
                line = Words.Format("$vc_site_keys", up, down);
            }
            catch (FormatException)
            {
                // No usable word: the same shape in English.
                line = "[" + up + "] / [" + down + "]: raise or lower it";
            }
            s_linedUp = raise;
            s_linedDown = lower;
            // The colour tag is part of what is cached, so the cache hit returns an already
            // coloured line.
            s_keysLine = "<color=#cbb791>" + line + "</color>";
            return s_keysLine;
        }

        // Reads the two keys once per frame, whichever patch asks first; a key read for each
        // would toggle twice in one frame.
        private static void ReadKeys()
        {
            // Besides the two patches, the placing prefix re-runs the ghost update in the same
            // frame; this guard keeps that second pass from reading the keys again.
            if (Time.frameCount == s_keysFrame || s_raise == null) { return; }
            s_keysFrame = Time.frameCount;
            if (ZInput.GetButtonDown(s_raise.Name)) { s_offset.Raise(); }
            if (ZInput.GetButtonDown(s_lower.Name)) { s_offset.Lower(); }
        }

        [HarmonyPatch]
        private static class BeforeTryPlacePieceHook
        {
            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPrefix]
            private static bool BeforeTryPlacePiece(Player __instance, Piece piece, ref bool __result)
            {
                // Other players' placements and calls without a piece go to the game untouched.
                if (__instance != Player.m_localPlayer || piece == null)
                {
                    return true;
                }
                // A door changes what the house checks see.
                if (piece.GetComponent<Door>() != null) { HousePlacing.DoorsChanged(); }
                // Pieces that aren't open to players yet are refused.
                if (BuildingPieces.IsHidden(Utils.GetPrefabName(piece.gameObject)))
                {
                    Log.Info("Placing a " + piece.name
                             + ": refused, players can't build it yet");
                    // Setting the result to false and returning false skips the game's own
                    // TryPlacePiece, so nothing is placed and the call reports failure.
                    __result = false;
                    return false;
                }
                // Creative placing notes which building is being placed, and where.
                BuildingType placingType = BuildingTypes.ByPrefab(Utils.GetPrefabName(piece.gameObject));
                GameObject ghostForCreative = s_ghost.Invoke(__instance);
                // Only an active ghost of a known building type is noted; markers, posts and
                // memorials are not.
                if (placingType != null && ghostForCreative != null && ghostForCreative.activeSelf)
                {
                    CreativePlacing.NotePlacing(placingType, ghostForCreative.transform.position);
                }

                string pieceName = Utils.GetPrefabName(piece.gameObject);
                if (pieceName == "vc_field_marker" || pieceName == "vc_guard_marker")
                {
                    GameObject iconGhost = s_ghost.Invoke(__instance);
                    if (iconGhost != null && iconGhost.activeSelf)
                    {
                        Vector3 iconSpot = iconGhost.transform.position;
                        ColonyBuilding iconColony = SiteScanner.ColonyFor(iconSpot);
                        // Example: a guard marker outside every colony is refused at once, while a
                        // field marker outside every colony goes on to LocalMayBuildAt with a null
                        // colony.
                        bool iconRefused = iconColony == null
                                           && pieceName == "vc_guard_marker";
                        // When the marker's ghost is missing or inactive, none of this runs and
                        // the marker falls through to the checks below.
                        if (!iconRefused && ColonyPermissions.LocalMayBuildAt(iconColony, iconSpot))
                        {
                            return true;
                        }
                        Log.Info(string.Format(
                            "Placing a {0} at {1}: refused, {2}",
                            pieceName == "vc_guard_marker" ? "guard post" : "field marker",
                            iconSpot,
                            iconRefused ? "in no colony" : "someone else's colony"));
                        __instance.Message(MessageHud.MessageType.Center,
                            Localization.instance.Localize(iconRefused
                                ? "$vc_gpost_place_outside" : "$vc_site_red_not_yours"));
                        __result = false;
                        return false;
                    }
                }
                if (pieceName == "vc_area_post")
                {
                    GameObject postGhost = s_ghost.Invoke(__instance);
                    if (postGhost != null && postGhost.activeSelf)
                    {
                        Vector3 spot = postGhost.transform.position;
                        // The refusal is a localisation token, or null when the post may go here;
                        // the same token is logged and then localised for the message.
                        string refusal = AreaPost.PlacingRefusal(spot, __instance.GetPlayerID());
                        if (refusal == null)
                        {
                            return true;
                        }
                        Log.Info(string.Format("Placing a work area post at {0}: refused ({1})", spot, refusal));
                        __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refusal));
                        __result = false;
                        return false;
                    }
                }
                if (Utils.GetPrefabName(piece.gameObject) == "vc_memorial")
                {
                    GameObject memGhost = s_ghost.Invoke(__instance);
                    if (memGhost != null && memGhost.activeSelf)
                    {
                        Vector3 spot = memGhost.transform.position;
                        ColonyBuilding colony = SiteScanner.ColonyFor(spot);
                        // Ownership is checked first, so a foreign colony answers not-yours even
                        // if its memorial is taken; outside a colony the memorial rule gets a null
                        // colony id, and it always sees what every known memorial stone counts
                        // for.
                        string refusal = !ColonyPermissions.LocalMayBuildAt(colony, spot)
                            ? "$vc_site_red_not_yours"
                            : !MemorialRules.MayRaise(colony?.ColonyId,
                                  System.Linq.Enumerable.Select(MemorialStone.All, s => s.CountsFor))
                                ? "$vc_memorial_taken" : null;
                        if (refusal == null)
                        {
                            return true;
                        }
                        Log.Info(string.Format("Placing a memorial stone at {0}: refused ({1})", spot, refusal));
                        __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refusal));
                        __result = false;
                        return false;
                    }
                }
                BuildingType type = BuildingTypes.ByPrefab(Utils.GetPrefabName(piece.gameObject));
                // The town hall and pieces that are not colony buildings skip every site check
                // below.
                if (type == null || type.Id == "townhall")
                {
                    return true;
                }
                GameObject ghost = s_ghost.Invoke(__instance);
                if (ghost == null)
                {
                    return true;
                }
                // Where houses are on, the ghost is updated once more, so the house check
                // answers for where it stands now.
                bool doorHear = HouseHuts.LiveIn(ZNet.instance != null ? ZNet.instance.GetWorldName() : "");
                LastHouseAnswer = "";
                if (doorHear)
                {
                    // Nothing a last attempt left behind counts for this one.
                    HousePlacing.ClearNote();
                    // Re-running UpdatePlacementGhost also runs this class's ghost postfix, which
                    // refreshes s_natural and the house look for where the ghost stands now.
                    if (HouseHuts.MayBe(type.Id))
                    {
                        s_updateGhost?.Invoke(__instance, new object[] { false });
                        if (!ghost.activeSelf)
                        {
                            // This refusal shows no message; only LastHouseAnswer records it.
                            LastHouseAnswer = "no ghost";
                            __result = false;
                            return false;
                        }
                    }
                }
                // An inactive ghost is left to the game's own placing rules.
                if (!ghost.activeSelf)
                {
                    return true;
                }
                // This call passes true where the ghost update passes false, and measures from
                // s_natural rather than the raised ghost.
                SitePreview.Update(type, ghost, s_offset.Moved, true, s_natural);
                if (doorHear && HousePlacing.OnHousePath)
                {
                    SiteVerdict houseVerdict = HousePlacing.Verdict;
                    // Confirming asks the check afresh instead of trusting the last look,
                    // unless that look is still scanning.
                    bool fresh = houseVerdict.Red == RedReason.Scanning
                        || HousePlacing.FreshFor(s_natural ?? ghost.transform.position, ghost.transform.rotation);
                    // Example: a green verdict whose look is no longer fresh is still refused,
                    // with reason Scanning, so the player sees the scanning message and has to try
                    // again.
                    bool houseRefused = !fresh || houseVerdict.Colour == SiteColour.Red;
                    RedReason houseReason = !fresh ? RedReason.Scanning : houseVerdict.Red;
                    Log.Info(string.Format("vc_house: placing a {0} at {1}: {2}",
                        type.Id, ghost.transform.position,
                        houseRefused
                            ? "red " + houseReason.ToString() : "green"));
                    LastHouseAnswer = houseRefused ? "red " + houseReason : "green";
                    if (houseRefused)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            houseReason == RedReason.Scanning
                                ? Localization.instance.Localize("$vc_site_red_scanning")
                                : SiteText.Describe(houseVerdict));
                        __result = false;
                        return false;
                    }
                    // The green note is kept with the exact type, spot and rotation, and
                    // s_houseClick hands it to the postfix to be used or cleared.
                    HousePlacing.NoteGreen(type, ghost.transform.position, ghost.transform.rotation);
                    s_houseClick = true;
                    return true;
                }
                // Off the house path, the verdict and findings come from the SitePreview.Update
                // call just above.
                SiteVerdict verdict = SitePreview.Verdict;
                SiteFindings found = SitePreview.Findings;
                // Example: an offset of 0.5 logs as "+0.50", -0.25 as "-0.25", and zero as
                // "+0.00".
                Log.Info(string.Format("Placing a {0} at {1} (raised {2:+0.00;-0.00} m): {3} {4}",
                    type.Id, ghost.transform.position, s_offset.Value, verdict?.Colour, verdict?.Red)
                    + (found == null
                        ? ""
                        : string.Format("; floor {0:0.00}, design reaches {1:0.00} below it, ground {2:0.00}, flattened to {3:0.00}",
                            found.Floor, found.ReachBelow, found.Natural, found.Target)));
                // A missing verdict lets the placement through just like a green or yellow one.
                if (verdict == null || verdict.Colour != SiteColour.Red)
                {
                    return true;
                }
                // Any red site ends here: the game would happily place a building on it.
                __instance.Message(MessageHud.MessageType.Center, SiteText.Describe(verdict));
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            [HarmonyPostfix]
            private static void AfterTryPlacePiece(Player __instance, Piece piece, bool __result)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                // Read after placing, so the rescans centre on where the ghost stood when the
                // piece landed.
                GameObject ghost = s_ghost.Invoke(__instance);
                // Any piece that lands may change what stands nearby: ask for rescans there.
                if (__result && piece != null && ghost != null)
                {
                    HouseGather.AskRescansAt(ghost.transform.position,
                        "placed " + Utils.GetPrefabName(piece.gameObject));
                }
                // Only a placement that the prefix let through as a green house carries a note to
                // settle.
                if (!s_houseClick)
                {
                    return;
                }
                // Cleared before the branch, so a note is never settled twice.
                s_houseClick = false;
                if (__result)
                {
                    HousePlacing.Used();
                }
                else
                {
                    // The placement failed: the note doesn't count for the next attempt.
                    HousePlacing.ClearNote();
                }
            }
        }

        [HarmonyPatch]
        private static class AfterUpdatePlacementGhostHook
        {
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            [HarmonyPostfix]
            private static void AfterUpdatePlacementGhost(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                // The selected piece decides which offset applies and how far below it the
                // design reaches.
                Piece selectedPiece = __instance.GetSelectedPiece();
                BuildingType selectedType = selectedPiece != null
                    ? BuildingTypes.ByPrefab(Utils.GetPrefabName(selectedPiece.gameObject))
                    : null;
                // The reach below is handed over as a function and only for colony buildings other
                // than the town hall; the cast gives the conditional a delegate type when one
                // branch is null.
                s_offset.Select(selectedPiece != null ? selectedPiece.name : "",
                                selectedType != null && selectedType.Id != "townhall"
                                    ? () => SiteSurvey.ReachBelow(selectedType)
                                    : (Func<float>)null);
                GameObject ghost = s_ghost.Invoke(__instance);
                // When this is false, CreativePlacing.Update gets null and Vector3.zero, which is
                // how it is told nothing is placed.
                bool creativeOn = selectedType != null && ghost != null
                                  && ghost.activeSelf && __instance.InPlaceMode();
                CreativePlacing.Update(creativeOn ? selectedType : null,
                                       creativeOn ? ghost.transform.position : Vector3.zero);
                // The camp survey only runs for the town hall's ghost and is cleared for
                // everything else.
                if (creativeOn && selectedType.Id == "townhall")
                {
                    CampSiteSurvey.Update(ghost.transform.position);
                }
                else
                {
                    CampSiteSurvey.Clear();
                }
                // Every way out of building placement resets the preview, the lift and s_natural
                // together, so none of them outlives the ghost.
                if (selectedType == null || selectedType.Id == "townhall"
                    || ghost == null || !ghost.activeSelf || !__instance.InPlaceMode())
                {
                    SitePreview.Clear();
                    s_lift.Forget();
                    s_natural = null;
                    return;
                }

                ReadKeys();
                // The ghost's natural spot, before any raising.
                Vector3 natural = s_lift.Lift(ghost.transform.position.V(), 0f).U();
                // Kept for the placing prefix, which previews and checks freshness against this
                // unraised spot.
                s_natural = natural;
                // Look runs before OnHousePath is read below, so both the lift and the preview use
                // the house answer given for this spot and rotation.
                HousePlacing.Look(selectedType, natural, ghost.transform.rotation);
                // Raised by the offset, except on a house path.
                ghost.transform.position =
                    s_lift.Lift(natural.V(), HousePlacing.OnHousePath ? 0f : s_offset.Value).U();
                SitePreview.Update(selectedType, ghost,
                    HousePlacing.OnHousePath ? 0f : s_offset.Moved, false, natural);
                // Example: a red verdict for any reason except Scanning turns a Valid status
                // Invalid; a Scanning verdict leaves the game's status alone, though the house
                // path still refuses it on confirm.
                if (SitePreview.Verdict != null && SitePreview.Verdict.Colour == SiteColour.Red
                    && SitePreview.Verdict.Red != RedReason.Scanning
                    && s_status.Invoke(__instance) == Player.PlacementStatus.Valid)
                {
                    s_status.Invoke(__instance) = Player.PlacementStatus.Invalid;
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
                // Without a hover name text field there is nowhere to write, so nothing is
                // changed.
                if (__instance.m_hoverName == null) { return; }
                // A null preview text is read as empty, so a site that says nothing adds no keys
                // line either.
                string sitePrompt = SitePreview.Active ? (SitePreview.Text ?? "") : "";
                // On a house path nothing lifts, so the keys' line would read as if the keys
                // were live.
                bool dead = SitePreview.Active && HousePlacing.OnHousePath;
                // The keys line is only added under a site line, and never on a house path.
                if (sitePrompt.Length > 0 && !dead)
                {
                    sitePrompt += "\n" + KeysLine();
                }
                // The creative ghost's word comes after the site's.
                string line = CreativePlacing.Line();
                // The creative line is only swapped when creative placing had something to say.
                if (dead && line.Length > 0)
                {
                    // On a house path creative placing has its own sentence.
                    line = Localization.instance.Localize("$vc_house_creative");
                }
                // The camp ghost's line, after everything the ghost says about itself.
                string camp = CampSiteSurvey.Line;
                if (camp.Length > 0)
                {
                    line = line.Length == 0 ? camp : line + "\n" + camp;
                }
                // The work-area post's own line.
                string postLine = AreaPostLine();
                if (postLine.Length > 0)
                {
                    line = line.Length == 0 ? postLine : line + "\n" + postLine;
                }
                // With nothing to say, the game's own hover text is left as it was.
                if (sitePrompt.Length == 0 && line.Length == 0)
                {
                    return;
                }
                // The site's text always comes first, and the remaining lines follow, each on its
                // own line.
                __instance.m_hoverName.text = sitePrompt.Length == 0 ? line
                    : line.Length == 0 ? sitePrompt
                                       : sitePrompt + "\n" + line;
            }
        }
    }
}
