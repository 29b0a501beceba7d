/*
 * Builds shot file names from a time and a cleaned label, and picks which shot files to delete.
 * Name's 15-character time stamp is what TakenAt reads back, and it makes ordinal name order the
 * same as time order, so Oldest relies on names made by Name.
 */
namespace VikingColonies.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    // How a batchmode render names its shots and which of them a run may keep on disk. Pure on
    // purpose: the game does the naming and the counting, the rules are here.
    //   - a name is the time it was taken, then the label, then ".png"
    //   - the label keeps only ASCII letters, digits, hyphens and underscores; anything else
    //     between kept characters becomes one '_', and the label is cut to MaxLabel; an empty
    //     label is left out
    public static class ShotFile
    {
        // Longest a label may be.
        public const int MaxLabel = 40;
        /// <summary>
        /// ClampKeep raises anything below DefaultKeep to it and caps anything above MaxKeep: 10
        /// gives 60, and 1000 gives 500.
        /// </summary>
        public const int DefaultKeep = 60;
        public const int MaxKeep = 500;

        // How long a shot over the count is still kept, when the time is known.
        public const double KeepHours = 24.0;

        public static int ClampKeep(int keep)
        {
            return Math.Max(DefaultKeep, Math.Min(MaxKeep, keep));
        }

        public static string Name(DateTime at, string label)
        {
            var sb = new StringBuilder();
            // pending marks characters dropped since the last kept one. It becomes a single _ only
            // before the next kept character, and only once something has been kept, so leading
            // and trailing junk vanish: "  door open!! " gives "door_open".
            bool pending = false;
            foreach (char c in label ?? "")
            {
                // c < 128 keeps letters and digits to ASCII, because char.IsLetterOrDigit alone
                // would also keep é or non-Latin digits.
                bool keep = c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_');
                if (keep)
                {
                    if (pending && sb.Length > 0)
                    {
                        sb.Append('_');
                    }

                    sb.Append(c);
                    pending = false;
                }
                else
                {
                    pending = true;
                }
            }

            // The cut comes after collapsing, so a label cut at 40 characters may end in _.
            string key = sb.Length > MaxLabel ? sb.ToString(0, MaxLabel) : sb.ToString();
            // The stamp is exactly 15 characters, the length TakenAt reads back.
            return at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + (key.Length > 0 ? "-" + key : "")
                + ".png";
        }

        // The files out of `names` (sorted oldest first, by ordinal order) that are not to be
        // kept: those beyond the `keep` most recent - but given `now`, only those of them that
        // are also beyond the MaxKeep most recent, have no readable time stamp, or were taken
        // more than KeepHours before `now`.
        public static List<string> Oldest(IEnumerable<string> names, int keep, DateTime? now = null)
        {
            // Ordinal order sorts by the leading stamp, so the oldest come first; a null list
            // counts as empty.
            List<string> all = (names ?? Enumerable.Empty<string>()).OrderBy(n => n, StringComparer.Ordinal).ToList();
            // A negative keep counts as 0. With 70 files and keep 60, the 10 oldest are over the
            // count.
            List<string> overCount = all.Take(Math.Max(0, all.Count - Math.Max(0, keep))).ToList();
            // Without now, the count alone decides. With now, a file over the count is kept only
            // if it is also among the newest MaxKeep, has a readable stamp, and is under 24 hours
            // old.
            if (now == null)
            {
                return overCount;
            }

            // The age cut-off is 24 hours before now.
            DateTime since = now.Value.AddHours(-24.0);

            List<string> overAge = all.Take(Math.Max(0, all.Count - ShotFile.MaxKeep)).ToList();
            // With 520 files and keep 60, the 20 oldest go whatever their age. Of the next 440,
            // only those older than the cut-off or without a readable stamp go.
            return overCount.Where(n => overAge.Contains(n) || !TakenAt(n, out DateTime made) || made < since).ToList();
        }

        private static bool TakenAt(string name, out DateTime at)
        {
            // A name under 15 characters gives an empty stamp, which never parses, so such a file
            // counts as unstamped.
            string stamp = name != null && name.Length >= 15 ? name.Substring(0, 15) : "";
            return DateTime.TryParseExact(stamp, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out at);
        }
    }
}
