/*
 * Builds the pre-filled new-issue address for the GitHub form and the clipboard copy of the
 * report, each kept under a size limit. Address puts the report header into a query field,
 * percent-encodes it, and shortens the text until the whole address fits MaxAddress characters.
 * Paste cuts the full report at a line boundary below MaxPaste and appends a note that names the
 * report file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The GitHub form the report opens, at the issue repo.
    public static class BugForm
    {
        public const string IssuesPage = "WelvoBex/VikingColonies-issues";
        /// <summary>
        /// The limit applies to the finished address after escaping, counted in characters.
        /// </summary>
        public const int MaxAddress    = 2000;
        public const int MaxPaste      = 60000;
        private const string PasteHere = "The whole report is copied: click below this line and press Ctrl+V to paste it. Drag in BepInEx/LogOutput.log too if you can.";
        private const string CutNote   = "(The report is cut here: the whole of it is in BepInEx/VikingColonies-bugreport.txt.)\n";

        // This much stays whatever is cut to make the address fit.
        private const int Fixed = 3; // the intro line, the blank, the Opened from line

        // What is not kept whole is shortened a line at a time, from the longest one, then dropped from the end.
        public static string Address(string modVersion, string gameVersion, string header, string openedFrom)
        {
            var address = "https://github.com/WelvoBex/VikingColonies-issues/issues/new?template=bug_report.yml"
                         + "&versions=" + Uri.EscapeDataString("VikingColonies " + modVersion + ", Valheim " + gameVersion)
                         + "&files=";
            // The first Fixed entries are the paste hint, a blank and the origin; header lines
            // follow, with \r removed and empty lines skipped.
            var lines = new List<string> { PasteHere, "", "Opened from: " + openedFrom };
            lines.AddRange((header ?? "").Replace("\r", "").Split('\n').Where(l => l.Length > 0));

            string encoded;
            while (true)
            {
                // Each pass encodes the whole text again, so the limit is checked against the
                // escaped length, where a space or newline costs three characters.
                encoded = address + Uri.EscapeDataString(string.Join("\n", lines) + "\n");
                if (encoded.Length <= MaxAddress) return encoded;

                var longest = -1;
                // Only lines after the fixed three can be shortened; on a tie the earliest line is
                // picked.
                for (var i = Fixed; i < lines.Count; i++)
                    if (longest < 0 || lines[i].Length > lines[longest].Length) longest = i;

                // A line over 80 characters loses a tenth and gets " …": 200 characters become
                // 180, trimmed at the end, plus the ellipsis. Once no line is that long, the last
                // header line is dropped, one per pass.
                if (longest >= 0 && lines[longest].Length > 80)
                    lines[longest] = lines[longest].Substring(0, lines[longest].Length * 9 / 10).TrimEnd() + " …";
                else if (lines.Count > Fixed)
                    lines.RemoveAt(lines.Count - 1);
                else
                    break;
            }

            // Reached only when the fixed lines alone are still too long; the address is then cut
            // at MaxAddress characters.
            return encoded.Substring(0, MaxAddress);
        }

        // What is in the clipboard: the whole report, cut at a line when it is too long.
        public static string Paste(string report)
        {
            report = report ?? "";
            if (report.Length <= MaxPaste) return report;

            // Room is left for the note and one newline, so the result is never longer than
            // MaxPaste.
            var head = report.Substring(0, MaxPaste - CutNote.Length - 1);
            var cut = head.LastIndexOf('\n');
            // Cuts after the last newline so that no line is split; when there is no newline, or
            // only one at the very start, a newline is added instead.
            if (cut > 0) head = head.Substring(0, cut + 1);
            else head += "\n";
            return head + CutNote;
        }
    }
}
