// Stand-in for UnityEngine.Font: a named font; glyphs are answered by TextMeasure's widths.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        public bool dynamic { get; set; } = true;
        public int fontSize { get; set; } = 16;
        public int lineHeight => (int)TextMeasure.LineHeight(fontSize, 1f);
        public string[] fontNames { get; set; } = new string[0];

        /// <summary>No system fonts are installed here.</summary>
        public static string[] GetOSInstalledFontNames() => new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames ?? new string[0] };

        /// <summary>
        /// These do nothing here; Unity renders the requested glyphs into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        /// <summary>
        /// True for any non-control character here, whatever the font; Unity checks the font's own
        /// glyphs.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c);

        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, fontSize, FontStyle.Normal);

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            var has = HasCharacter(ch);
            info = new CharacterInfo { index = ch, size = size, style = style, advance = has ? (int)Math.Round(TextMeasure.CharWidth(size, style)) : 0 };
            return has;
        }
    }
}
