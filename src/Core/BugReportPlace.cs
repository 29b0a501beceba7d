/*
 * Turns file paths and messages into the form a report shows. The user's home folder becomes ~ or
 * %USERPROFILE%, and a Z:\home\<user> prefix becomes ~. It also builds what is needed to point the
 * user at the report file. Shown handles one path and Scrubbed every match in free text; Wrapped
 * breaks a shown path into lines, and Folder supplies ExplorerArguments and FolderAddress.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace VikingColonies.Core
{
    // Where the report file is, the name it has, and the home folder swept out of what the report shows.
    public static class BugReportPlace
    {
        // The report file's name.
        public const string FileName = "VikingColonies-bugreport.txt";

        // A path as the report shows it: home written as ~ (or %USERPROFILE% under Windows), and under Proton a
        // Z:\home\<user> prefix written as ~.
        public static string Shown(string path, string home, bool windows)
        {
            if (path == null) return "";
            // Under Windows both separators become backslashes, so either spelling of a path
            // matches. A trailing separator is trimmed from home, so /home/u/ and /home/u compare
            // alike.
            var separator = windows ? "\\" : "/";
            var p = windows ? path.Replace('/', '\\') : path;
            var h = (windows ? (home ?? "").Replace('/', '\\') : (home ?? "")).TrimEnd(separator[0]);

            // Home must end at a separator or at the end of the path: with home /home/u, /home/u/x
            // becomes ~/x but /home/user/x is left as it is. Windows compares without regard to
            // case.
            if (h.Length > 0 && p.StartsWith(h, windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && (p.Length == h.Length || p[h.Length] == separator[0]))
                return (windows ? "%USERPROFILE%" : "~") + p.Substring(h.Length);

            if (windows)
            {
                var shadow = ProtonHome.Match(p);
                // The prefix counts only at the very start of the path, never in the middle.
                if (shadow.Success && shadow.Index == 0) return "~" + p.Substring(shadow.Length);
            }
            return p;
        }

        // The path as it reads: at most perLine to a line, broken only after a separator. A piece longer than a line
        // stays whole.
        public static string Wrapped(string shown, int perLine)
        {
            if (string.IsNullOrEmpty(shown)) return "";
            var lines = new System.Text.StringBuilder();
            var line  = new System.Text.StringBuilder();
            for (var start = 0; start < shown.Length; )
            {
                // Each piece runs up to and including the next separator, so a break never puts a
                // separator at the start of a line.
                var cut = shown.IndexOfAny(new[] { '\\', '/' }, start);
                var piece = cut < 0 ? shown.Substring(start) : shown.Substring(start, cut - start + 1);
                // A line is closed before a piece that would overrun it, but never while empty, so
                // an overlong piece sits alone. With perLine 10, ~/a/longfoldername/x gives
                // "~/a/", "longfoldername/" and "x".
                if (line.Length > 0 && line.Length + piece.Length > perLine)
                {
                    lines.Append(line).Append('\n');
                    line.Length = 0;
                }
                line.Append(piece);
                start += piece.Length;
            }
            return lines.Append(line).ToString();
        }

        // A message as it goes in the report: home replaced with ~ (or %USERPROFILE% under Windows), and under Windows
        // a Proton home replaced with ~. Home is left alone when it is not known.
        public static string Scrubbed(string text, string home, bool windows)
        {
            if (text == null) return "";
            var h = (home ?? "").TrimEnd('\\', '/');
            var scrubbed = text;
            if (h.Length > 0)
            {
                var pattern = string.Join(@"[\\/]", h.Split('\\', '/').Select(Regex.Escape)) + "(?![A-Za-z0-9_-])";
                // $ is doubled because Regex.Replace reads it as a group reference in the
                // replacement.
                scrubbed = Regex.Replace(scrubbed, pattern,
                                         (windows ? "%USERPROFILE%" : "~").Replace("$", "$$"),
                                         windows ? RegexOptions.IgnoreCase : RegexOptions.None);
            }
            // The Z:\home\<user> form is replaced only under Windows, and everywhere in the text
            // rather than just at the start.
            return windows ? ProtonHome.Replace(scrubbed, "~") : scrubbed;
        }

        // The folder a path is in, whichever separator it has.
        public static string Folder(string file)
        {
            file = file ?? "";
            // Takes the last separator of either kind. A bare name gives an empty folder, and a
            // path that ends in a separator gives that path without it.
            var cut = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
            return cut >= 0 ? file.Substring(0, cut) : "";
        }

        // The arguments for explorer.exe: the file selected when it exists, its folder opened when it does not, the
        // path quoted and written with backslashes.
        public static string ExplorerArguments(string file, bool exists)
        {
            var p = (file ?? "").Replace('/', '\\');
            // When the file exists, explorer is told to select it; otherwise its folder is opened.
            // The path is quoted as one argument so that spaces survive.
            return exists ? "/select,\"" + p + "\"" : "\"" + Folder(p) + "\"";
        }

        // The folder a path is in, as a file:// link: forward slashes, a leading drive letter escaped, a slash in
        // front of a path that has none, and one at the end.
        public static string FolderAddress(string file)
        {
            var folder = Folder(file).Replace('\\', '/');
            var parts = folder.Split('/');
            for (var i = 0; i < parts.Length; i++)
                if (i == 0 && parts[i].Length == 2 && char.IsLetter(parts[i][0]) && parts[i][1] == ':')
                    parts[i] = Uri.EscapeDataString(parts[i]);
            return "file://" + (folder.StartsWith("/") ? "" : "/") + string.Join("/", parts) + "/";
        }

        // A Proton install's name for the home folder: Z:\home\<user>, ending where a path part does.
        private static readonly Regex ProtonHome =
            new Regex(@"Z:[\\/]home[\\/][^\\/'""\s]+(?![^\\/'""\s])", RegexOptions.IgnoreCase);
    }
}
