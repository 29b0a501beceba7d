/*
 * Finds which writing the current language uses by looking at one translated word, then swaps
 * every text under a panel to an installed font for that writing. Fonts are looked up and created
 * once per writing and cached in a static dictionary, with a missing font cached as null, so the
 * search and its log line happen only once.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Draws a panel's texts in one of the computer's own fonts for the language's writing;
    /// the font found is kept for the rest of the session, and writings without one are
    /// reported once
    /// </summary>
    internal static class ScriptFonts
    {
        /// <summary>Per writing's font, null where there isn't one; made once per session</summary>
        private static readonly Dictionary<string, Font> s_made = new Dictionary<string, Font>();

        /// <summary>
        /// Every text of <paramref name="panel"/> drawn in the writing's own font: nothing
        /// where the text is Latin writing or the computer has no font for it; bold kept
        /// where the text is bold
        /// </summary>
        public static void ApplyTo(GameObject panel)
        {
            // The writing is judged from the translation of one fixed token alone.
            var writing = ScriptFontList.ScriptOf(Localization.instance.Localize("$vc_close"));
            var font = For(writing);
            if (font == null) return;

            // Passing true takes in inactive children too, so texts hidden now are changed as
            // well.
            foreach (var text in panel.GetComponentsInChildren<Text>(true))
            {
                // Texts already changed are skipped, so a second call leaves their style alone.
                if (text.font == font) continue;
                // Swapping the font loses the game's bold face, so bold is set as a style first;
                // this must come before the assignment, which overwrites text.font.
                if (text.font == GUIManager.Instance.AveriaSerifBold) text.fontStyle = FontStyle.Bold;
                text.font = font;
            }
        }

        /// <summary>The font a writing's text changed to, made the first asking of each session; null where the computer has none</summary>
        private static Font For(string writing)
        {
            // Latin needs no change and is never stored.
            if (writing == "Latin") return null;

            Font made;
            // A cached null returns here too, so a writing with no font is searched for and logged
            // only once.
            if (s_made.TryGetValue(writing, out made)) return made;

            var name = ScriptFontList.First(writing, Font.GetOSInstalledFontNames());
            // When no installed name is found, nothing is created and null is stored.
            made = name == null ? null : Font.CreateDynamicFontFromOSFont(name, 16);
            Log.Event(made != null
                ? "VikingColonies: " + writing + " text drawn in " + name
                : "VikingColonies: no font on this computer's list for " + writing + " text, the usual font stays");

            s_made[writing] = made;
            return made;
        }
    }
}
