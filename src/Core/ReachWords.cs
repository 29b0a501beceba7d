/*
 * Wording helpers for jobs and timing: whether a work area is short of bushes or trees, counts of
 * kinds for display, and which token says when something becomes ready, measured in game days.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public static class ReachWords
    {
        public const int FewBushes = 6;
        public const int FewTrees = 12;

        /// <summary>
        /// Forager is checked against FewBushes and lumberjack against FewTrees; any other job is
        /// never few.
        /// </summary>
        public static bool Few(string job, int count)
        {
            if (job == "forager") return count < FewBushes;
            return job == "lumberjack" && count < FewTrees;
        }

        public const string NowToken = "$vc_when_now";
        public const string TodayToken = "$vc_when_today";
        public const string EveningToken = "$vc_when_evening";
        public const string TomorrowToken = "$vc_when_tomorrow";

        public const double EveningFrom = 0.7;

        /// <summary>
        /// Counts non-empty kinds, most common first, then by ordinal name: a, b, a gives (a, 2),
        /// (b, 1).
        /// </summary>
        public static List<KeyValuePair<string, int>> ByKind(IEnumerable<string> kinds)
            => kinds
                .Where(k => !string.IsNullOrEmpty(k))
                .GroupBy(k => k, StringComparer.Ordinal)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                .OrderByDescending(c => c.Value)
                .ThenBy(c => c.Key, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Uses the token's text when there is one, otherwise the day-count text with days.
        /// </summary>
        public static string When(double now, double readyAt, double dayLength,
                                  Func<string, string> text, CampTakeDown.Counter count)
        {
            var token = WhenToken(now, readyAt, dayLength, out int days);
            return token != null ? text(token) : count("$vc_when_days", days);
        }

        /// <summary>
        /// Days are whole dayLength blocks counted from zero. With a day of 100, now 130 and ready
        /// 175 both fall in day 1, and 75 is at least 70, so the token is Evening. Ready 250 gives
        /// Tomorrow, and ready 350 gives null with days 2. A non-positive dayLength or a readyAt
        /// already past gives Now.
        /// </summary>
        public static string WhenToken(double now, double readyAt,
                                       double dayLength, out int days)
        {
            days = 0;
            if (dayLength <= 0d || readyAt <= now) return NowToken;
            double readyDay = Math.Floor(readyAt / dayLength);
            int count = (int)(readyDay - Math.Floor(now / dayLength));
            if (count == 0)
                return readyAt - readyDay * dayLength >= EveningFrom * dayLength
                    ? EveningToken : TodayToken;
            if (count == 1) return TomorrowToken;
            days = count;
            return null;
        }
    }
}
