/*
 * Lifts settlers' name tags to just over their heads by patching EnemyHud.UpdateHuds. After the
 * game places each HUD, the postfix reads the private hud dictionary and each entry's character
 * and GUI object through Harmony field references. It then moves the tag of any visible settler to
 * the head point plus 0.3 m. The references are built once in static initialisers and are null if
 * any lookup fails, which keeps the patch idle; a runtime error turns it off after one warning.
 * ForTest reads the same fields to report where a tag landed.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Core;

// Settler name tags, drawn where the game draws its own: a patch into EnemyHud that moves a
// settler's tag to just over their head.
namespace VikingColonies.Citizens
{
    internal static class NameTags
    {
        // One report, never another throw. The lookups are guarded: a renamed field costs the
        // nicety, not the game.
        private static bool s_off;

        /// <summary>
        /// Declared first because static fields initialise in textual order, and every reference
        /// below needs this type before Guarded can build it.
        /// </summary>
        private static readonly Type s_hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
        /// <summary>
        /// Read as a plain IDictionary, so the hud entries can be walked without naming their
        /// private type.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> s_huds = Guarded(
            () => AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds"));
        private static readonly AccessTools.FieldRef<object, Character> s_character = Guarded(
            () => (AccessTools.FieldRef<object, Character>)AccessTools.FieldRefAccess<Character>(s_hudData, "m_character"));
        private static readonly AccessTools.FieldRef<object, GameObject> s_gui = Guarded(
            () => (AccessTools.FieldRef<object, GameObject>)AccessTools.FieldRefAccess<GameObject>(s_hudData, "m_gui"));

        private static T Guarded<T>(Func<T> make) where T : class
        {
            // Any exception while building a reference becomes null, and callers treat null as the
            // feature being absent.
            try { return s_hudData != null ? make() : null; }
            catch (Exception) { return null; }
        }

        [HarmonyPatch]
        private static class Hook
        {
            [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
            [HarmonyPostfix]
            private static void Lower(EnemyHud __instance)
            {
                // Checked every frame: a failed lookup or an earlier error leaves the game's
                // placement untouched.
                if (s_off || s_huds == null || s_character == null || s_gui == null) return;
                try
                {
                    IDictionary huds = s_huds(__instance);
                    Camera cam = Utils.GetMainCamera();
                    if (huds == null || cam == null) return;
                    foreach (object hud in huds.Values)
                    {
                        Character who = s_character(hud);
                        GameObject gui = s_gui(hud);
                        if (who == null || gui == null || !gui.activeSelf) continue;
                        // Only settlers are moved; every other HUD keeps the game's placement.
                        if (who.GetComponent<Citizen>() == null) continue;
                        Vector3 top = who.GetTopPoint();
                        Vector3 head = who.GetHeadPoint();
                        // When AtHead says no, the tag stays where the game put it.
                        if (!NameTag.AtHead(top.y, head.y)) continue;
                        Vector3 screen = Utils.WorldToScreenPointScaled(cam, head + Vector3.up * 0.3f);
                        // A point behind the camera (z at or below zero) or off screen leaves the
                        // tag where it is, instead of moving it out of view.
                        if (screen.z <= 0f || screen.x < 0f || screen.y < 0f
                            || screen.x > Screen.width || screen.y > Screen.height) continue;
                        gui.transform.position = screen;
                    }
                }
                catch (Exception e)
                {
                    // Set before logging, so the warning is written once and every later postfix
                    // returns early.
                    s_off = true;
                    Log.Warn("Settlers' name tags left where the game puts them: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        // What the test reads of one settler's body, in words: over the head or at the top, how
        // high that lands above their feet, and how far from it their tag was drawn.
        internal static string ForTest(Character c)
        {
            Vector3 top = c.GetTopPoint();
            Vector3 head = c.GetHeadPoint();
            bool atHead = NameTag.AtHead(top.y, head.y);
            // Uses the same anchor as the postfix: head plus 0.3 m, otherwise the top point.
            Vector3 at = atHead ? head + Vector3.up * 0.3f : top;
            string reading = $"{(atHead ? "over the head" : "at the top")}, {at.y - c.transform.position.y:0.00} m above their feet "
                + $"(the top {top.y - c.transform.position.y:0.00} m, the head {head.y - c.transform.position.y:0.00} m)";
            IDictionary huds = EnemyHud.instance != null && s_huds != null ? s_huds(EnemyHud.instance) : null;
            // The dictionary is keyed by character, so the settler itself finds its hud.
            object hud = huds != null && huds.Contains(c) ? huds[c] : null;
            GameObject gui = hud != null && s_gui != null ? s_gui(hud) : null;
            Camera cam = Utils.GetMainCamera();
            if (gui == null || !gui.activeSelf || cam == null) return reading + "; not shown";
            Vector3 drawn = gui.transform.position;
            Vector3 screen = Utils.WorldToScreenPointScaled(cam, at);
            // A reading near 0 px means the tag sits at the anchor; the distance is taken in
            // screen x and y only.
            return reading + $"; drawn {Vector2.Distance(drawn, screen):0} px from it";
        }
    }
}
