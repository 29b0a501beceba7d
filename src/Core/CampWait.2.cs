using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// A camp request token, optionally stored with a count after a '|'.
    /// </summary>
    public static class CampWait
    {
        private const char Gap = '|';

        public static string Store(string token, int number = 0)
        {
            // A count of zero or less stores the bare token, which Read then treats as having no
            // count.
            return number <= 0 ? token ?? "" : token + Gap + number.ToString();
        }

        /// <summary>
        /// The token a request is stored under and the count stored with it: false when the stored
        /// text carries no count.
        /// </summary>
        public static bool Read(string stored, out string token, out int number)
        {
            number = 0;
            token = stored ?? "";
            int at = token.LastIndexOf(Gap);
            // At zero or less also rejects a '|' in the first place; only tokens starting with '$'
            // are split, so other text keeps its '|'.
            if (at <= 0 || !token.StartsWith("$", StringComparison.Ordinal)) return false;
            if (!int.TryParse(token.Substring(at + 1), out number))
            {
                // A failed parse still leaves token as the whole stored text.
                number = 0;
                return false;
            }
            // Splitting at the last '|' lets the token itself contain '|', e.g. "$a|b|3" gives
            // "$a|b" and 3.
            token = token.Substring(0, at);
            return true;
        }
    }
}
