/*
 * Backs the vc_ui fit and measure checks. Run gathers the panels of open windows and first tests
 * the fit judgement on a throwaway probe Text. It then forces a canvas update and measures each
 * enabled, non-empty Text: Measure picks the size the text draws at, Need asks a TextGenerator how
 * much room that size wants, and Core.TextFit turns the two into a verdict. MissingLetters then
 * asks the font for each glyph at that same size. MeasureLine reuses the generation settings of a
 * Text in the most common font to report how wide typed lines are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Construction;
using VikingColonies.Gui;
using CoreTextFit = VikingColonies.Core.TextFit;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Checks the text on the windows that are open here against the rectangle it is drawn in, and against its font's letters. The
    /// rectangle is the Text's own; best fit texts are measured at the size the generator settled on. Prints which text doesn't fit,
    /// how far, which shrinks below readable, and where a character cannot be drawn.
    /// </summary>
    internal static class UiFit
    {
        public static void Run(IEnumerable<WindowBase> windows)
        {
            var shown = new List<KeyValuePair<string, GameObject>>();
            // Only windows with a panel are checked, and the window's type name becomes the first
            // part of each reported place.
            foreach (var window in windows) if (window.PanelForTest != null) shown.Add(new KeyValuePair<string, GameObject>(window.GetType().Name, window.PanelForTest));
            if (shown.Count == 0) { BuildCommand.Print("vc_ui fit: no open window"); return; }
            // The probe goes under the first panel so it takes that window's canvas scale and
            // font.
            SelfCheck(shown[0].Value.transform);
            // The update must come before measuring, because rect sizes and best fit sizes read
            // later come from the last layout and generation pass.
            Canvas.ForceUpdateCanvases();
            int texts = 0, cut = 0, small = 0, missing = 0;
            // Passing false skips Texts on inactive objects.
            foreach (var window in shown) foreach (var text in window.Value.GetComponentsInChildren<Text>(false))
            {
                if (!text.enabled || string.IsNullOrEmpty(text.text) || text.font == null) continue;
                ++texts;
                string place = window.Key + "/" + PathOf(text.transform, window.Value.transform);
                int size;
                Vector2 need, has;
                Core.FitVerdict verdict = Measure(text, out size, out need, out has);
                if (verdict == Core.FitVerdict.Cut)
                {
                    ++cut;
                    BuildCommand.Print($"vc_ui fit: cut: {place} '{CoreTextFit.Short(text.text)}' needs {need.x:0}x{need.y:0}, has {has.x:0}x{has.y:0} (at {size})");
                }
                else if (verdict == Core.FitVerdict.Small)
                {
                    ++small;
                    BuildCommand.Print($"vc_ui fit: small: {place} '{CoreTextFit.Short(text.text)}' shrinks to {size} (readable from {11})");
                }
                // Letters are checked for every text, whether it fits or not, at the size it was
                // judged at.
                string letters = MissingLetters(text, size);
                if (letters.Length > 0) { ++missing; BuildCommand.Print($"vc_ui fit: no letter for '{letters}' in {text.font.name} ({place})"); }
            }
            BuildCommand.Print($"vc_ui fit: {cut} cut, {missing} without letters in {texts} texts ({small} shrink below {11})");
        }

        /// <summary>'vc_ui measure SIZE Some line': how wide that line is at that size, using the generation settings of a Text in the font
        /// most of the open windows draw in. Parts separated by ' | ' are measured one by one and the widest is reported.</summary>
        public static void MeasureLine(IEnumerable<WindowBase> windows, int size, string line)
        {
            // Bounded to sizes from 6 to 40.
            if (size < 6 || size > 40) { BuildCommand.Print("vc_ui measure: a SIZE from 6 to 40"); return; }
            // Texts are counted per font, and the first Text met in each font is kept as that
            // font's sample.
            var counts = new Dictionary<Font, int>();
            var sample = new Dictionary<Font, Text>();
            foreach (var window in windows) if (window.PanelForTest != null) foreach (var text in window.PanelForTest.GetComponentsInChildren<Text>(false))
            {
                if (text.font == null) continue;
                counts[text.font] = (counts.TryGetValue(text.font, out var n) ? n : 0) + 1;
                if (!sample.ContainsKey(text.font)) sample[text.font] = text;
            }
            Text basis = null;
            int most = 0;
            // Only a strictly larger count replaces the pick, so on a tie the font met first while
            // enumerating stays.
            foreach (var pair in counts) if (pair.Value > most) { basis = sample[pair.Key]; most = pair.Value; }
            if (basis == null) { BuildCommand.Print("vc_ui measure: no open window"); return; }
            // The Text's own generation settings, at the size asked: not fitted, normal style, no wrapping either way.
            TextGenerationSettings settings = basis.GetGenerationSettings(Vector2.zero);
            settings.resizeTextForBestFit = false;
            settings.fontSize = size;
            settings.fontStyle = FontStyle.Normal;
            settings.richText = true;
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            var generator = new TextGenerator();
            string word = "";
            float widest = 0f;
            // With no parts, as for an empty line, the report is 0.0 px for an empty word.
            string[] parts = line.Split(new[] { " | " }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // The generator measures in pixels at the canvas scale, so dividing by
                // pixelsPerUnit gives rect units: 180 px at a scale of 2 reports 90.
                float width = generator.GetPreferredWidth(part, settings) / basis.pixelsPerUnit;
                // Because the test is '>=', a later part of equal width takes over the report.
                if (width >= widest) { widest = width; word = part; }
            }
            // The invariant culture's decimal point, so the numbers read the same everywhere.
            string which = parts.Length > 1 ? $" (the widest of {parts.Length})" : "";
            BuildCommand.Print($"vc_ui measure: {size} {widest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} px '{word}'{which} ({basis.font.name}, canvas scale {basis.pixelsPerUnit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})");
        }

        /// <summary>How the text fits, with the size it draws at and the width and height it needs and has. A best fit text is judged at
        /// the size the generator settled on, no larger than its largest size.</summary>
        private static Core.FitVerdict Measure(Text text, out int drawn, out Vector2 need, out Vector2 has)
        {
            has = text.rectTransform.rect.size;
            // The cap is the largest size the text may draw at: the best fit maximum, or else its
            // fixed font size.
            int cap = text.resizeTextForBestFit ? text.resizeTextMaxSize : text.fontSize;
            drawn = cap;
            if (text.resizeTextForBestFit)
            {
                // fontSizeUsedForBestFit is in pixels, so it is divided back into font units: 28
                // at a canvas scale of 2 gives 14. A zero keeps the cap, and a fitted size above
                // the cap is clamped down to it.
                int fitted = Mathf.RoundToInt(text.cachedTextGenerator.fontSizeUsedForBestFit / text.pixelsPerUnit);
                if (fitted > 0) drawn = Mathf.Min(fitted, cap);
            }
            need = Need(text, drawn, has);
            // The verdict comes from Core.TextFit, given whether the need fits the room and the
            // drawn size against the cap.
            return CoreTextFit.Judge(CoreTextFit.Fits(need.x, need.y, has.x, has.y), drawn, cap);
        }

        /// <summary>The width and height the text wants at that size, in the units the rect is given in: wrapped at the rect's width where
        /// line wrap is set (then only its height counts), in one line otherwise.</summary>
        private static Vector2 Need(Text text, int size, Vector2 has)
        {
            bool wraps = text.horizontalOverflow == HorizontalWrapMode.Wrap;
            // A wrapping text is generated at the rect's width so its lines break as they do on
            // screen; other texts get zero width and stay on one line.
            TextGenerationSettings settings = text.GetGenerationSettings(new Vector2(wraps ? has.x : 0, 0));
            settings.resizeTextForBestFit = false;
            settings.fontSize = size;
            // Vertical overflow is forced so the generator reports the full height rather than a
            // truncated one.
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            if (!wraps) settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            TextGenerator generator = text.cachedTextGeneratorForLayout;
            // For a wrapping text the width stays 0 and only the height is compared, since its
            // lines already break at the rect's width.
            float width = wraps ? 0f : generator.GetPreferredWidth(text.text, settings) / text.pixelsPerUnit;
            float height = generator.GetPreferredHeight(text.text, settings) / text.pixelsPerUnit;
            return new Vector2(width, height);
        }

        /// <summary>The check itself is tested: a text of 60 letters that must cut, and of 3 that must not, in the window's font.
        /// A page whose windows all fit might otherwise pass because the check no longer cuts anything.</summary>
        private static void SelfCheck(Transform parent)
        {
            // The probe is 60 by 20 at size 14, wrapping and truncating. Sixty 'm's cannot fit in
            // it and three can, so the two verdicts show whether the check still tells them apart.
            var probe = new GameObject("vc_fit_check", typeof(RectTransform));
            probe.transform.SetParent(parent, false);
            var text = probe.AddComponent<Text>();
            text.font = parent.GetComponentInChildren<Text>(true)?.font ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 14;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.rectTransform.sizeDelta = new Vector2(60, 20);
            text.text = new string('m', 60);
            int size;
            Vector2 need, has;
            Core.FitVerdict wide = Measure(text, out size, out need, out has);
            text.text = "mmm";
            Core.FitVerdict small = Measure(text, out size, out has, out need);
            // DestroyImmediate removes the probe at once so it is not among the Texts gathered
            // right after.
            Object.DestroyImmediate(probe);
            BuildCommand.Print(wide == Core.FitVerdict.Cut && small == Core.FitVerdict.Fits
                ? "vc_ui fit: self-check: a cut is found"
                : $"vc_ui fit: self-check FAILED: 60 letters {wide}, 3 letters {small}");
        }

        /// <summary>The characters of the text that the font cannot draw at that size; only dynamic fonts are checked. White space and
        /// control characters are never missing; rich text mark up is left out.</summary>
        private static string MissingLetters(Text text, int size)
        {
            Font font = text.font;
            // Only dynamic fonts are checked. The font is asked to render the text's characters
            // into its texture first, so GetCharacterInfo can then answer for each one.
            if (!font.dynamic) return "";
            font.RequestCharactersInTexture(text.text, size, text.fontStyle);
            var missing = new StringBuilder();
            bool in_tag = false;
            foreach (char c in text.text)
            {
                // When rich text is on, everything from '<' through the next '>' is skipped, so
                // for 'Hi <b>x</b>' only H, i and x are checked. Each missing character is listed
                // only once.
                if (text.supportRichText && c == '<') in_tag = true;
                if (!in_tag && !char.IsWhiteSpace(c) && !char.IsControl(c) && !font.GetCharacterInfo(c, out var _, size, text.fontStyle) && missing.ToString().IndexOf(c) < 0) missing.Append(c);
                if (c == '>') in_tag = false;
            }
            return missing.ToString();
        }

        private static string PathOf(Transform child, Transform root)
        {
            var parts = new List<string>();
            // Each step is the object's name with its sibling index after '~', so identically
            // named siblings are told apart, as in 'Row~2/Label~0'.
            for (Transform t = child; t != null && t != root; t = t.parent) parts.Insert(0, $"{t.name}~{t.GetSiblingIndex()}");
            return string.Join("/", parts.ToArray());
        }
    }
}
