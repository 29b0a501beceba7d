/*
 * Counts a colony's deeds of known kinds, keeping one running total per kind for the current day
 * and one for all time. The current day is whatever Add was last called with: a different day
 * clears today's totals before counting, and Today answers zero for any other day. Encode and
 * Decode carry the day and both totals per kind in one line, and DeedKinds.All fixes which kinds
 * are accepted and the order they are written in.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// The kinds of deed a colony's record counts.
    /// </summary>
    public static class DeedKinds
    {
        /// <summary>A tree cut.</summary>
        public const string Felled = "felled";

        /// <summary>Taken off the ground.</summary>
        public const string Gathered = "gathered";

        /// <summary>Carried and set down.</summary>
        public const string Carried = "carried";

        /// <summary>Mended to full.</summary>
        public const string Mended = "mended";

        /// <summary>Built.</summary>
        public const string Built = "built";

        /// <summary>Beaten back.</summary>
        public const string Raids = "raids";

        /// <summary>Fallen or died.</summary>
        public const string Lost = "lost";

        /// <summary>
        /// This order is the order Encode writes the kinds in.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            DeedKinds.Felled, Gathered, Carried, Mended, Built, Raids, Lost,
        };

        /// <summary>
        /// Null is turned away before the lookup, and matching is exact and case-sensitive.
        /// </summary>
        public static bool IsKnown(string kind) { return kind != null && All.Contains(kind); }
    }

    /// <summary>
    /// What the colony has done, by day and for all time.
    ///
    /// A day boundary comes from the count ARRIVING rather than from a timer, so a count that
    /// has been sitting while nobody was home starts its day fresh rather than carrying
    /// yesterday's over.
    /// </summary>
    public sealed class ColonyDeeds
    {
        /// <summary>One count. Bounds what a stale or hostile sheet can make this hold.</summary>
        public const int MaxAmount = 1000;

        /// <summary>
        /// -1 until the first Add or a decoded day, and Today treats it as no day.
        /// </summary>
        private int _day = -1;
        private readonly Dictionary<string, int> _today = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _all = new Dictionary<string, int>();

        public bool Add(string kind, int amount, int today)
        {
            // Unknown kinds and amounts outside 1..1000 are refused, leaving every count
            // unchanged.
            if (!DeedKinds.IsKnown(kind) || amount < 1 || amount > MaxAmount) { return false; }
            // On day 3, adding felled 2 gives today 2 and all-time 2; adding felled 1 on day 4
            // clears today first, giving today 1 and all-time 3.
            if (today != _day) { _today.Clear(); _day = today; }

            _today[kind] = Count(_today, kind) + amount;
            _all[kind] = Count(_all, kind) + amount;
            return true;
        }

        public int Today(string kind, int today)
        {
            // A day of -1 never matches, so a fresh or undated record always reports zero for
            // today.
            return _day >= 0 && today == _day ? Count(_today, kind) : 0;
        }

        public int AllTime(string kind) { return Count(_all, kind); }

        private static int Count(Dictionary<string, int> counts, string kind)
        {
            int count;
            return kind != null && counts.TryGetValue(kind, out count) ? count : 0;
        }

        /// <summary>`day|felled=2,15;mended=1,4` - today's count and the all-time count, per kind.</summary>
        public string Encode()
        {
            var text = new StringBuilder(_day.ToString(CultureInfo.InvariantCulture)).Append('|');
            bool first = true;
            foreach (string kind in DeedKinds.All)
            {
                // Only kinds with an all-time count are written; a kind counted today always has
                // one, since Add raises both.
                if (!_all.ContainsKey(kind)) { continue; }
                if (!first) { text.Append(';'); }
                first = false;
                text.Append(kind).Append('=')
                    .Append(Count(_today, kind).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Count(_all, kind).ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        public static ColonyDeeds Decode(string text)
        {
            var deeds = new ColonyDeeds();
            if (string.IsNullOrEmpty(text)) { return deeds; }

            int bar = text.IndexOf('|');
            // Text without a bar is read as a day alone, with no counts.
            string day = bar < 0 ? text : text.Substring(0, bar);
            // An unreadable day becomes -1, which Today then treats as no day.
            deeds._day = int.TryParse(day, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedDay)
                ? parsedDay : -1;
            if (bar < 0) { return deeds; }

            foreach (string part in text.Substring(bar + 1).Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = part.IndexOf('=');
                // A part with no "=" or with nothing before it is skipped.
                if (equals <= 0) { continue; }
                string kind = part.Substring(0, equals);
                string[] counts = part.Substring(equals + 1).Split(',');

                // An entry is kept only for a known kind with exactly two whole counts, neither
                // negative; any other entry is dropped without failing the rest.
                if (DeedKinds.IsKnown(kind) && counts.Length == 2
                    && int.TryParse(counts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int today) && today >= 0
                    && int.TryParse(counts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int all) && all >= 0)
                {
                    deeds._today[kind] = today;
                    deeds._all[kind] = all;
                }
            }

            return deeds;
        }
    }
}
