/*
 * Builds the plain-text header that opens a bug report and formats its time stamps with the
 * invariant culture, so the text reads the same whatever the machine's locale. Header turns each
 * fact it is given into one newline-ended line and reads null lists as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    // The report's time stamps and header, written the same way on every machine.
    public static class BugReport
    {
        /// <summary>
        /// Year, month, day, then a 24-hour clock, so stamps sort as text.
        /// </summary>
        public static string Stamp(DateTime at) { return at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The 24-hour clock with invariant separators: a quarter past two in the afternoon gives
        /// 14:15:00.
        /// </summary>
        public static string Clock(DateTime at) { return at.ToString("HH:mm:ss", CultureInfo.InvariantCulture); }

        // Everything the report says about the install, one fact to a line.
        public static string Header(string modVersion, string gameVersion,
                                    IEnumerable<string> otherMods, IReadOnlyCollection<string> gameCheckMissing,
                                    IReadOnlyCollection<string> startupFailures, string network)
        {
            var header = new StringBuilder();
            header.Append("VikingColonies " + modVersion + " bug report\n");
            // The network text is written exactly as given.
            header.Append("Valheim " + gameVersion + "; " + network + "\n");
            // A null list of other mods reads as none, the same as an empty one.
            var others = (otherMods ?? Enumerable.Empty<string>()).ToList();
            header.Append("Other mods: ").Append(others.Count == 0 ? "none" : string.Join(", ", others)).Append('\n');
            // Null and empty both give the all-found line; otherwise the names are joined with ";
            // ".
            header.Append(gameCheckMissing == null || gameCheckMissing.Count == 0
                              ? "Game check: all found\n"
                              : "Game check: missing " + string.Join("; ", gameCheckMissing) + "\n");
            var failures = startupFailures == null ? 0 : startupFailures.Count;
            // The plural s is added only past one failure: one reads "1 part failed: X", two read
            // "2 parts failed: X; Y".
            header.Append(failures == 0 ? "Start-up: every part ran\n"
                                        : string.Format("Start-up: {0} part{1} failed: {2}\n",
                                                        failures, failures == 1 ? "" : "s",
                                                        string.Join("; ", startupFailures)));
            return header.ToString();
        }
    }
}
