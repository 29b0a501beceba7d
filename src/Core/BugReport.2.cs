/*
 * Builds the opening lines of a bug report as plain text: the versions and network, the other
 * mods, the missing game parts and the start-up failures, each on its own line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // The wording of a bug report, computed here; the console just prints it.
    public static class BugReport
    {
        // "2026-07-01 09:15:00": a full date and time.
        public static string Stamp(DateTime at) => at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // "09:15:00": the same clock, short, for the recent warnings in the report.
        public static string Clock(DateTime at) => at.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        // The opening of the report: the mod version, the Valheim version and the network, the
        // other mods, the game parts found missing, and the parts of the start-up that didn't run.
        public static string Header(string modVersion, string gameVersion, IEnumerable<string> otherMods,
            IReadOnlyCollection<string> gameCheckMissing, IReadOnlyCollection<string> startupFailures,
            string network)
        {
            var report = new System.Text.StringBuilder();
            report.Append("VikingColonies " + modVersion + " bug report\n");
            report.Append("Valheim " + gameVersion + "; " + network + "\n");
            // A null mod list is treated as empty and printed as "none".
            var others = new List<string>(otherMods ?? Array.Empty<string>());
            report.Append("Other mods: ").Append(others.Count == 0 ? "none" : string.Join(", ", others)).Append('\n');
            // A null or empty list of missing parts prints "all found"; otherwise the entries are
            // joined with "; ".
            report.Append(gameCheckMissing == null || gameCheckMissing.Count == 0
                ? "Game check: all found\n"
                : "Game check: missing " + string.Join("; ", gameCheckMissing) + "\n");
            int failed = startupFailures != null ? startupFailures.Count : 0;
            // Singular for one failure, "Start-up: 1 part failed: ..."; with three, "3 parts
            // failed". A null list counts as no failures.
            report.Append(failed == 0
                ? "Start-up: every part ran\n"
                : $"Start-up: {failed} part{(failed == 1 ? "" : "s")} failed: " + string.Join("; ", startupFailures) + "\n");
            return report.ToString();
        }
    }
}
