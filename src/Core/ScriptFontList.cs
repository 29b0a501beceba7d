/*
 * Picks a fallback font for text: ScriptOf reads the text to find its script, and First takes the
 * first font on that script's list that appears among the installed names. Latin has no list, so
 * it always yields null, as does a script whose listed fonts are all absent.
 */
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    // Pure: which fonts one script gets first. Nothing here touches Unity; the
    // caller supplies the names the engine reports as installed.
    public static class ScriptFontList
    {
        public const string Latin = "Latin";
        public const string Cyrillic = "Cyrillic";
        public const string Chinese = "Chinese";
        // The script of the first Cyrillic or Chinese character in the text;
        // Latin when there is none.
        public static string ScriptOf(string text)
        {
            string shown = text ?? "";
            // The first Cyrillic or CJK character decides, so "Hej мир 你" counts as Cyrillic; only
            // the basic Cyrillic block and the CJK Unified Ideographs block are looked for.
            for (int index = 0; index < shown.Length; index++)
            {
                char character = shown[index];
                if (character >= 0x0400 && character <= 0x04FF) { return Cyrillic; }
                if (character >= 0x4E00 && character <= 0x9FFF) { return Chinese; }
            }
            return Latin;
        }
        // The fonts to try for a script, in the order they are asked. An empty
        // list means nothing of ours is asked for.
        private static readonly string[] s_cyrillic = { "Segoe UI", "Arial", "DejaVu Sans", "Noto Sans", "Liberation Sans" };
        private static readonly string[] s_chinese = { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Noto Sans CJK SC", "Noto Sans SC", "WenQuanYi Micro Hei", "Source Han Sans SC" };
        // The name the engine reports for each installed font makes no promise
        // about letter case, so the names are compared ignoring it.
        public static string First(string script, IEnumerable<string> installed)
        {
            string[] candidates = script == Cyrillic ? s_cyrillic : script == Chinese ? s_chinese : new string[0];
            HashSet<string> present = new HashSet<string>(installed, System.StringComparer.OrdinalIgnoreCase);
            // The candidate's own spelling is returned, not the installed one: with "segoe ui"
            // installed, Cyrillic yields "Segoe UI".
            return candidates.FirstOrDefault(present.Contains);
        }
    }
}
