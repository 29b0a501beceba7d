// The engine stand-in's own helper (no Unity type): text sizes for GUIStyle and TextGenerator, taking every
// glyph as wide as 0.55 of the font size (bold 0.6) and a line as tall as 1.15 of it.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    internal static class TextMeasure
    {
        internal static float CharWidth(int fontSize, FontStyle style) =>
            fontSize * (style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? 0.6f : 0.55f);

        internal static float LineHeight(int fontSize, float lineSpacing) => fontSize * 1.15f * (lineSpacing <= 0f ? 1f : lineSpacing);

        /// <summary>Text without rich-text tags when richText is on.</summary>
        internal static string Visible(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text) || !richText) return text ?? "";
            var sb = new StringBuilder();
            var inTag = false;
            foreach (var c in text)
            {
                if (c == '<') inTag = true;
                else if (c == '>' && inTag) inTag = false;
                else if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The lines the text falls into, wrapped at maxWidth when wrap is on.</summary>
        internal static List<string> Lines(string text, int fontSize, FontStyle style, bool wrap, float maxWidth)
        {
            var result = new List<string>();
            var cw = CharWidth(fontSize, style);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                if (!wrap || maxWidth <= 0f || raw.Length * cw <= maxWidth)
                {
                    result.Add(raw);
                    continue;
                }
                var line = "";
                foreach (var word in raw.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length * cw > maxWidth && line.Length > 0)
                    {
                        result.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                result.Add(line);
            }
            return result;
        }

        internal static Vector2 Size(string text, int fontSize, FontStyle style, bool wrap, float maxWidth, float lineSpacing)
        {
            var lines = Lines(text, fontSize, style, wrap, maxWidth);
            var widest = 0;
            foreach (var l in lines) widest = Math.Max(widest, l.Length);
            return new Vector2(widest * CharWidth(fontSize, style), lines.Count * LineHeight(fontSize, lineSpacing));
        }
    }
}
