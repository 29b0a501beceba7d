/*
 * Pure string edits on newline-separated hover text. WithoutKeyLine drops prompt lines naming an
 * action after a bracketed key, WithFirstLine swaps a matching first line, and ForColonyBed chains
 * the two for a bed's hover.
 */
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Edits to hover text, decided apart from the game so a test runs where Valheim does not.
    /// </summary>
    public static class HoverLines
    {
        /// <summary>The hover without the key line that names <paramref name="action"/> after its
        /// bracketed key: "" where the hover is empty, the hover unchanged where there is no action.
        /// Where <paramref name="key"/> is given, only a line whose bracketed part holds that key
        /// is removed.</summary>
        public static string WithoutKeyLine(string hover, string action, string key = null)
        {
            // Example: hover "Bed\n[E] Use\n[Shift E] Claim" with action "Claim" drops the third
            // line. With key "E" it is still dropped, since "[Shift E" holds "E"; with key "F" it
            // is kept. Text before the last ']' never counts as the action, and the key is
            // searched in everything before the last ']', not only inside the brackets.
            if (string.IsNullOrEmpty(hover)) return "";
            if (string.IsNullOrEmpty(action)) return hover;
            // A line is kept unless it has brackets and names the action after the last one.
            return string.Join("\n", hover.Split('\n').Where(line =>
                !line.Contains("[") || !line.Contains("]") || line.IndexOf(action, System.StringComparison.Ordinal) <= line.LastIndexOf(']') ||
                (!string.IsNullOrEmpty(key) && line.Substring(0, line.LastIndexOf(']')).IndexOf(key, System.StringComparison.Ordinal) < 0)).ToArray());
        }

        /// <summary>A colony bed's hover: where its first line is the unclaimed bed's line, that
        /// line becomes <paramref name="now"/>, and when the bed is taken the claim line is
        /// removed. Any other hover comes back unchanged.</summary>
        public static string ForColonyBed(string hover, string unclaimed, string now, bool taken, string claim)
        {
            // A null hover is treated as empty. Only an exact whole-line match on the first line
            // triggers the edit.
            if ((hover ?? "").Split('\n')[0] != unclaimed) return hover ?? "";
            string line = WithFirstLine(hover, unclaimed, now);
            // An untaken bed keeps its claim line.
            if (!taken) return line;
            return WithoutKeyLine(line, claim);
        }

        /// <summary>The hover with its first line replaced by <paramref name="now"/> where that
        /// whole line is <paramref name="was"/>. The lines after it keep their place, and any
        /// other hover comes back unchanged.</summary>
        public static string WithFirstLine(string hover, string was, string now)
        {
            if (string.IsNullOrEmpty(hover)) return "";
            // The remainder is cut starting at the newline, so "Old\nA\nB" with was "Old" and now
            // "New" becomes "New\nA\nB".
            int cut = hover.IndexOf('\n');
            return (cut < 0 ? hover : hover.Substring(0, cut)) != was ? hover :
                (now + (cut < 0 ? "" : hover.Substring(cut)));
        }
    }
}
