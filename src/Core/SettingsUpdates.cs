/*
 * Moves players off old defaults: each DefaultChange row names a setting, the update that changed
 * it and the default it had before. For a file last brought to some update, RowFor finds the
 * earliest later row for a setting, Moves tells whether the file's value still equals that row's
 * old default as judged by Same, and Newest gives the update the file is brought to afterwards.
 * Settings lists what to look up, and Problems checks the table's shape before it is relied on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VikingColonies.Core
{
    // A default a player is moved off when they land on the update that changed it.
    // Everyone standing on the old default is switched to the new one; every other
    // setting stands where they put it. Updates count from 1.
    public sealed class DefaultChange
    {
        /// <summary>
        /// Values are kept as given; nothing is checked here, that is left to Problems.
        /// </summary>
        public DefaultChange(string section, string key, int update, string oldDefault)
        {
            Section = section;
            Key = key;
            Update = update;
            OldDefault = oldDefault;
        }
        public string Section { get; }
        public string Key { get; }
        public int Update { get; }
        public string OldDefault { get; }
    }

    // Pure rules when checking the update a player's files were last brought to
    // against the table, and for which settings arrived since.
    public static class SettingsUpdates
    {
        // The newest update any row names, which is what a file is brought to after
        // its rows are applied; 0 beside an empty table.
        public static int Newest(IEnumerable<DefaultChange> changes)
        {
            // A null table and an empty table both give 0.
            return changes == null ? 0 : changes.Select(c => c.Update).DefaultIfEmpty(0).Max();
        }

        // The one row deciding a setting, that is the row among the changes ahead of
        // the update the file is at which names it; the earliest of them decides.
        public static DefaultChange RowFor(int fileUpdate, IEnumerable<DefaultChange> changes, string section, string key)
        {
            // Rows at or below the file's update are ignored: a file at 1 with rows for the
            // setting in updates 2 and 3 gets the row from 2.
            return (changes ?? new DefaultChange[0])
                .Where(c => c != null && c.Update > fileUpdate && c.Section == section && c.Key == key)
                .OrderBy(c => c.Update)
                .FirstOrDefault();
        }

        // The settings named by any change in the table, each once and in the order
        // the table lists them: what a player's file is checked against.
        public static List<KeyValuePair<string, string>> Settings(IEnumerable<DefaultChange> changes)
        {
            HashSet<string> seen = new HashSet<string>();
            List<KeyValuePair<string, string>> left = new List<KeyValuePair<string, string>>();
            foreach (DefaultChange change in changes ?? new DefaultChange[0])
            {
                // Section and key are joined with a newline for the seen-set, so section "a.b"
                // with key "c" is not taken for section "a" with key "b.c".
                if (change != null && seen.Add(change.Section + "\n" + change.Key)) { left.Add(new KeyValuePair<string, string>(change.Section, change.Key)); }
            }
            return left;
        }

        // Whether a change decides a setting a player's file stands on: one whose
        // default that was, in an update the file has not been brought to.   Value
        // and default are compared as numbers, so 20 and 20.00 stand on the same.
        public static bool Moves(int fileUpdate, DefaultChange change, string value)
        {
            // A null value, a null row or a row the file is already past never moves.
            return change != null && value != null && change.Update > fileUpdate && Same(value, change.OldDefault);
        }

        // Two values of a setting the same value, numbers alike in the way a player
        // writes them; the numbers are read against the point everywhere.
        public static bool Same(string a, string b)
        {
            if (a == null || b == null) { return false; }
            a = a.Trim();
            b = b.Trim();
            double x, y;
            // Both must parse as invariant floats; NumberStyles.Float takes signs, a point and
            // exponents but no thousands separators, so "1,000" falls through to the text
            // comparison.
            if (double.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                && double.TryParse(b, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
            {
                // The tolerance is one millionth of the larger magnitude, or of 1 below that: 1000
                // and 1000.0005 are the same, 0.5 and 0.5000011 are not.
                return Math.Abs(x - y) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(x), Math.Abs(y)));
            }
            // Text is trimmed and compared ignoring case, so "True" and "true" are the same.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // What is wrong with a table, as many as there are problems: a row that
        // names nothing, the same row twice, an update below 1, or updates with a
        // gap. An empty list stands for a table that can be relied on.
        public static List<string> Problems(IEnumerable<DefaultChange> changes)
        {
            List<string> problems = new List<string>();
            List<DefaultChange> rows = (changes ?? new DefaultChange[0]).ToList();
            foreach (DefaultChange change in rows)
            {
                // A row without its setting or old default is reported once and skipped, so its
                // update is not checked as well.
                if (change == null || string.IsNullOrEmpty(change.Section) || string.IsNullOrEmpty(change.Key) || change.OldDefault == null) { problems.Add("a row without its setting or old default"); continue; }
                if (change.Update < 1) { problems.Add($"{change.Section}.{change.Key}: update {change.Update} (they count from 1)"); }
            }
            // Updates count from 1 with no gaps, read off the rows themselves.
            List<int> counts = rows.Where(r => r != null && r.Update >= 1).Select(r => r.Update).Distinct().OrderBy(n => n).ToList();
            // Only the first gap is reported: updates 1, 3 and 5 give "update 3 follows 1", and a
            // table starting at 2 gives "update 2 follows 0".
            for (int i = 0; i < counts.Count; i++) { if (counts[i] != i + 1) { problems.Add($"update {counts[i]} follows {(i == 0 ? 0 : counts[i - 1])}: no gaps"); break; } }
            // One setting may appear in several updates; only two rows for it in the same update
            // are reported.
            foreach (var grouped in rows.Where(r => r != null).GroupBy(r => $"{r.Section}.{r.Key}@{r.Update}").Where(g => g.Count() > 1)) { problems.Add($"{grouped.Key.Replace("@", " in update ")} is in the table twice"); }
            return problems;
        }

        // The table of default changes. Empty while no default has been changed.
        public static readonly IReadOnlyList<DefaultChange> Changes = new DefaultChange[0];
    }
}
