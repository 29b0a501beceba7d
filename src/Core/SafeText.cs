using System;
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>
    /// Formatting text that may come from outside, so that a pattern cannot ask for a huge
    /// alignment or fail the caller: a pattern with a very wide alignment, one that is too
    /// long, or one that does not fit its values is returned as it is rather than formatted.
    /// </summary>
    public static class SafeText
    {
        /// <summary>
        /// The longest pattern that is formatted; a longer one is cut to this length and
        /// returned as it is.
        /// </summary>
        public const int MaxPattern = 600;

        /// <summary>
        /// <paramref name="pattern"/> formatted with <paramref name="args"/>, unless it is
        /// longer than <see cref="MaxPattern"/>, asks for an alignment of three digits or
        /// more, or cannot be formatted; then the pattern itself is returned.
        /// </summary>
        public static string Format(string pattern, params object[] args)
        {
            if (pattern == null)
            {
                return "";
            }
            if (pattern.Length > MaxPattern)
            {
                // Returned cut and unformatted, so braces in it are shown as typed.
                return pattern.Substring(0, MaxPattern);
            }
            // Checked before formatting so a pattern like "{0,999999}" cannot build a huge string.
            if (s_wide.IsMatch(pattern))
            {
                return pattern;
            }
            try
            {
                // Null args become none, so a pattern with a placeholder throws and is returned as
                // is.
                return string.Format(pattern, args ?? new object[0]);
            }
            catch (FormatException)
            {
                return pattern;
            }
        }

        // An alignment of three digits or more.
        private static readonly Regex s_wide = new Regex(
            @"\{\s*\d+\s*,\s*-?\d{3,}", RegexOptions.CultureInvariant);
    }
}
