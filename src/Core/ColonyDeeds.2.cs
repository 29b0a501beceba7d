/*
 * Counts what a colony has done, by deed kind, both for the current day and for all time.
 * DeedKinds fixes the set of accepted kinds and their order. ColonyDeeds.Add clears the daily
 * counts whenever it is called with a new day. Encode writes "day|kind=today,all;…" in DeedKinds
 * order, and Decode reads the same form, skipping bad entries. For example, Add("felled", 3, 5)
 * followed by Add("built", 1, 5) encodes as "5|felled=3,3;built=1,1".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    public static class DeedKinds
    {
        public const string Felled   = "felled";
        public const string Gathered = "gathered";
        public const string Carried  = "carried";
        public const string Mended   = "mended";
        public const string Built    = "built";
        public const string Raids    = "raids";
        public const string Lost     = "lost";

        /// <summary>
        /// This order decides the order of entries in ColonyDeeds.Encode.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Felled, Gathered, Carried, Mended, Built, Raids, Lost };

        /// <summary>
        /// Null is never a known kind.
        /// </summary>
        public static bool IsKnown(string kind) => kind != null && All.Contains(kind);
    }

    public sealed class ColonyDeeds
    {
        /// <summary>
        /// Upper limit for a single Add call; amounts outside 1..1000 are refused.
        /// </summary>
        public const int MaxAmount = 1000;
        /// <summary>
        /// -1 until the first Add or a decoded day. Today treats -1 as having no counts.
        /// </summary>
        private int _day = -1;

        private readonly Dictionary<string, int> _today = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _all = new Dictionary<string, int>();

        /// <summary>Count a deed under the colony's own clock; unknown kinds are refused.</summary>
        public bool Add(string kind, int amount, int today)
        {
            if (!DeedKinds.IsKnown(kind) || amount < 1 || amount > MaxAmount) return false;
            // A different day, earlier or later, drops all of today's counts before this amount is
            // added.
            if (today != _day) { _today.Clear(); _day = today; }
            _today[kind] = Count(_today, kind) + amount;
            _all[kind] = Count(_all, kind) + amount;
            return true;
        }

        /// <summary>
        /// Returns 0 when asked about a day other than the stored one, so stale daily counts are
        /// never reported.
        /// </summary>
        public int Today(string kind, int today) => _day >= 0 && today == _day ? Count(_today, kind) : 0;

        public int AllTime(string kind) => Count(_all, kind);

        private static int Count(Dictionary<string, int> counts, string kind)
            => kind != null && counts.TryGetValue(kind, out int c) ? c : 0;

        public string Encode()
        {
            var i = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(_day.ToString(i)).Append('|');
            bool first = true;
            foreach (string kind in DeedKinds.All)
            {
                // Only kinds with an all-time count are written. A kind counted today always has
                // one, so nothing is lost.
                if (!_all.ContainsKey(kind)) continue;
                if (!first) sb.Append(';');
                first = false;
                sb.Append(kind).Append('=').Append(Count(_today, kind).ToString(i))
                  .Append(',').Append(Count(_all, kind).ToString(i));
            }
            return sb.ToString();
        }

        public static ColonyDeeds Decode(string text)
        {
            var deeds = new ColonyDeeds();
            if (string.IsNullOrEmpty(text)) return deeds;

            int cut = text.IndexOf('|');
            string dayPart = cut < 0 ? text : text.Substring(0, cut);
            // A day that does not parse as an integer becomes -1.
            deeds._day = int.TryParse(dayPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) ? d : -1;
            if (cut < 0) return deeds;

            foreach (string entry in text.Substring(cut + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                // Skips entries with no '=' or with an empty kind before it.
                if (eq <= 0) continue;
                string kind = entry.Substring(0, eq);
                string[] nums = entry.Substring(eq + 1).Split(',');
                if (DeedKinds.IsKnown(kind) && nums.Length == 2
                    && int.TryParse(nums[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)
                    && t >= 0
                    && int.TryParse(nums[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a)
                    && a >= 0)
                {
                    deeds._today[kind] = t;
                    deeds._all[kind] = a;
                }
            }
            return deeds;
        }
    }
}
