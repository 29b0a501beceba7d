using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    // What vc_shot names its file, and which old files go.
    public static class ShotFile
    {
        /// <summary>
        /// The most label characters kept, counted after cleaning.
        /// </summary>
        public const int MaxLabel = 40;

        // How many files are kept when nothing else is asked for, and the least
        // ClampKeep allows.
        public const int DefaultKeep = 60;

        // The most files ClampKeep allows.
        public const int MaxKeep = 500;

        // Files older than this may go even when fewer than the keep count
        // follow them.
        public const double KeepHours = 24.0;

        public static int ClampKeep(int keep)
        {
            // Values below DefaultKeep are raised to it, so fewer than 60 files are never asked
            // for.
            return Math.Max(DefaultKeep, Math.Min(MaxKeep, keep));
        }

        // The time, then the label's ASCII letters, digits, dashes and
        // underscores, with one underscore wherever other characters stood, cut
        // to MaxLabel.
        public static string Name(DateTime at, string label)
        {
            var safe = new System.Text.StringBuilder();
            var pending = false;
            foreach (var c in label ?? "")
            {
                // Below 128, so accented and other non-ASCII letters are treated as separators.
                if (c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                {
                    // Separators are added only between kept characters, so leading and trailing
                    // ones vanish and runs collapse: "a  b!" gives "a_b".
                    if (pending && safe.Length > 0) safe.Append('_');
                    safe.Append(c);
                    pending = false;
                }
                else pending = true;
            }
            var tag = safe.Length > MaxLabel ? safe.ToString(0, MaxLabel) : safe.ToString();
            // An empty label drops the dash as well, leaving just the time and ".png".
            return at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + (tag.Length > 0 ? "-" + tag : "") + ".png";
        }

        // Which names to remove to get down to `keep`: the oldest. Sorting the
        // names is sorting by time, because the name starts with it.
        //
        // With `now`, of those only the ones past MaxKeep, the ones whose name
        // does not start with a time, and the ones older than KeepHours go.
        public static List<string> Oldest(IEnumerable<string> names, int keep, DateTime? now = null)
        {
            var sorted = (names ?? Enumerable.Empty<string>())
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            // A negative keep counts as zero, so every name is returned.
            var overCount = sorted.Take(Math.Max(0, sorted.Count - Math.Max(0, keep))).ToList();
            // Without now, the oldest over keep go regardless of age.
            if (now == null) return overCount;

            var since = now.Value.AddHours(-KeepHours);
            var overCap = sorted.Take(Math.Max(0, sorted.Count - MaxKeep)).ToList();
            // A file past MaxKeep goes even if it is recent, and a name that does not parse as a
            // time counts as old enough to remove.
            return overCount.Where(n => overCap.Contains(n) || !TakenAt(n, out var at) || at < since).ToList();
        }

        private static bool TakenAt(string name, out DateTime at)
        {
            // Only the first 15 characters, the "yyyyMMdd-HHmmss" stamp, are read; shorter names
            // fail to parse.
            return DateTime.TryParseExact((name ?? "").Length >= 15 ? name.Substring(0, 15) : "", "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out at);
        }
    }
}
