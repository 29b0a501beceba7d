using System;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Removes from a hover text the lines that offer an action behind a bracketed key, keeping
    /// those whose brackets hold the key named.
    /// </summary>
    public static class HoverLines
    {
        /// <summary>
        /// A line is kept when it has no brackets, when the action stands before its last closing
        /// bracket, or when a key is given and does not appear before that bracket.
        /// </summary>
        public static string WithoutKeyLine(string hover, string action, string key = null)
        {
            if (string.IsNullOrEmpty(hover)) return "";
            if (string.IsNullOrEmpty(action)) return hover;
            return string.Join("\n", hover.Split('\n').Where(line =>
                !line.Contains("[") || !line.Contains("]") ||
                line.IndexOf(action, StringComparison.Ordinal) <= line.LastIndexOf(']') ||
                (!string.IsNullOrEmpty(key) && line.Substring(0, line.LastIndexOf(']')).IndexOf(key, StringComparison.Ordinal) < 0)).ToArray());
        }
    }
}
