/*
 * Rewrites report lines so local folder paths appear as short tokens. Scrub replaces the BepInEx,
 * game and home folders in turn, each through Shorten, and then any remaining drive-letter Users
 * folder.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    /// <summary>Replaces local folders in a report line with short stand-ins, so no user's folder names end up in it.</summary>
    public static class ReportPaths
    {
        private const RegexOptions Blind = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Matches a drive letter, Users and the next path segment, catching user folders that were
        /// not passed in.
        /// </summary>
        private static readonly Regex AnyUser = new Regex(@"[A-Za-z]:[\\/]Users[\\/][^\\/\r\n""'<>|]+", Blind);

        public static string Scrub(string line, string bepInEx, string game, string home)
        {
            if (string.IsNullOrEmpty(line))
            {
                return "";
            }

            // BepInEx goes first, so a BepInEx folder inside the game folder becomes <BepInEx>
            // rather than <game> followed by the rest of the path.
            line = Shorten(line, bepInEx, "<BepInEx>");
            line = Shorten(line, game, "<game>");
            line = Shorten(line, home, "~");
            return AnyUser.Replace(line, "~");
        }

        /// <summary>Every whole occurrence of <paramref name="folder"/>, with either kind of slash, replaced. A bare drive is left alone.</summary>
        private static string Shorten(string line, string folder, string standIn)
        {
            // Surrounding spaces and trailing slashes are dropped. Empty input and a bare drive
            // such as "C:" are left alone, because matching them would rewrite every path on that
            // drive.
            var trimmed = (folder ?? "").Trim().TrimEnd('\\', '/');
            if (trimmed.Length == 0 || (trimmed.Length == 2 && trimmed[1] == ':'))
            {
                return line;
            }

            var pattern = new StringBuilder();
            foreach (var ch in trimmed)
            {
                pattern.Append(ch == '\\' || ch == '/' ? @"[\\/]" : Regex.Escape(ch.ToString()));
            }

            // The lookahead refuses a match followed by more of a name, so "C:\Games" is not
            // replaced inside "C:\GamesOld". A following slash, quote or space ends the match.
            pattern.Append(@"(?![^\\/\r\n""'<>|\s])");
            // Dollar signs are doubled so the replacement text is inserted literally rather than
            // read as a group reference.
            return Regex.Replace(line, pattern.ToString(), standIn.Replace("$", "$$"), Blind);
        }
    }
}
