/*
 * Packs a wait reason into one string, either the token alone or the token, a bar and a number.
 * Read splits that string back and returns true only for a "$" token followed by a number.
 */
using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// What a camp says it was stopped by, in the one form the requirements rebuild reads back: a token, with a
    /// number after a bar where the wait has one.
    /// </summary>
    public static class CampWait
    {
        const char Gap = '|';

        public static string Store(string token, int number = 0)
        {
            // Zero or negative numbers are not stored, so Read returns false for them and the
            // token comes back whole.
            return number <= 0 ? (token ?? "") : token + Gap + number.ToString();
        }

        /// <summary>
        /// False when the text was no stored wait with a number: the token is then the text whole.
        /// </summary>
        public static bool Read(string stored, out string token, out int number)
        {
            number = 0;
            token = stored ?? "";
            int cut = token.LastIndexOf(Gap);
            // Only the last bar counts, and the text must start with "$". A bar at index 0 or a
            // plain string leaves the token as the whole text.
            if (cut <= 0 || !token.StartsWith("$", StringComparison.Ordinal)) return false;
            // On a failed parse the token is not cut, so "$a|x" comes back whole with number 0.
            if (!int.TryParse(token.Substring(cut + 1), out number)) { number = 0; return false; }
            token = token.Substring(0, cut);
            return true;
        }
    }
}
