/*
 * Builds the summary data for a crowded view of camps, so the display only lays out finished
 * strings and lists. Grouped folds repeated names into counts. FirstNames cuts a list to a fixed
 * number and reports how many were left out. WeightiestReasons sums mood reasons across settlers.
 * Shortening offers ever shorter headings, and LinesNaming pulls recent saga lines about one
 * settler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What is shown of a group of camps when there are more camps than can be shown: which few to show, how many were
    /// left out, and what each group has in common. No counting, ordering, or fitting of names to lines lives in the
    /// display.
    /// </summary>
    public static class CampOverview
    {
        /// <summary>
        /// The groups a set of names falls into, each the name once with its count over one and the name alone where
        /// there is one, in the order the names first arrive in.
        /// </summary>
        public static IEnumerable<string> Grouped(IEnumerable<string> names, string countFormat)
        {
            // GroupBy keeps the order in which each name first appears. For example, with format
            // "{0} ×{1}", the names Bo, Ari, Bo give "Bo ×2" and then "Ari".
            return names.GroupBy(n => n)
                .Select(g => g.Count() > 1 ? string.Format(countFormat, g.Key, g.Count()) : g.Key);
        }

        /// <summary>
        /// Which names are shown of a shorter list and how many were left out, the first <paramref name="shown"/> kept
        /// and the rest counted.
        /// </summary>
        public static IReadOnlyList<string> FirstNames(IReadOnlyList<string> names, int shown, out int more)
        {
            names = names ?? new string[0];
            // A negative shown is treated as zero, so everything is counted as more. For example,
            // 7 names with shown 5 keep 5 and set more to 2.
            int kept = Math.Max(0, Math.Min(shown, names.Count));
            more = names.Count - kept;
            return names.Take(kept).ToList();
        }

        /// <summary>
        /// The reasons of many settlers summed by their words and name, without those that cancel out, largest change
        /// first and earliest first among ties, at most <paramref name="max"/>.
        /// </summary>
        public static IReadOnlyList<MoodReason> WeightiestReasons(
            IEnumerable<IReadOnlyList<MoodReason>> perSettler, int max)
        {
            var totals = new List<MoodReason>();
            foreach (var reasons in perSettler ?? Enumerable.Empty<IReadOnlyList<MoodReason>>())
            {
                if (reasons == null) continue;
                foreach (var reason in reasons)
                {
                    // Reasons are merged by token and name together, so the same reason about two
                    // different names stays separate. The lookup is linear over the totals.
                    int at = totals.FindIndex(s => s.Token == reason.Token && s.Name == reason.Name);
                    if (at < 0) totals.Add(new MoodReason(reason.Token, reason.Change, reason.Name));
                    else totals[at] = new MoodReason(reason.Token, totals[at].Change + reason.Change, reason.Name);
                }
            }
            // Totals that sum to zero are dropped before the order index is taken. Ties in
            // absolute change then keep first-appearance order. For example, A +3, B −5, A −3
            // leaves only B −5.
            return totals.Where(s => s.Change != 0)
                .Select((s, order) => new { s, order })
                .OrderByDescending(x => Math.Abs(x.s.Change)).ThenBy(x => x.order)
                .Take(Math.Max(0, max)).Select(x => x.s).ToList();
        }

        /// <summary>
        /// The over-limit token when there are more settlers than the cap. Empty at or under the cap.
        /// </summary>
        public static string OverLimitToken(int settlers, int cap)
        {
            // At exactly the cap the result is the empty string, so a caller can test for
            // emptiness.
            return settlers <= cap ? "" : "$vc_overview_over_limit";
        }

        /// <summary>
        /// The forms a heading may take, longest first, dropping a part at a time from the back and skipping empty
        /// parts, so the line can use the first one that fits.
        /// </summary>
        public static List<string> Shortening(IReadOnlyList<string> parts, string joiner)
        {
            var kept = (parts ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).ToList();
            var forms = new List<string>();
            // For example, parts "Ash", "", "5 settlers" with joiner " · " give "Ash · 5 settlers"
            // and then "Ash". A list with no non-empty parts gives no forms.
            for (int n = kept.Count; n >= 1; n--) forms.Add(string.Join(joiner, kept.Take(n)));
            return forms;
        }

        /// <summary>
        /// The newest saga lines that record something done to, about, or by a settler of the name, or none where they
        /// do not. The page carries the settler's name as an argument, so matching on the names is matching on the
        /// settlers and needs no per-language wording to know which settler a line concerns.
        /// </summary>
        public static IReadOnlyList<SagaEntry> LinesNaming(SagaLog saga, string name, int max)
        {
            // A null log, an empty name or a zero max returns an empty array, never null.
            if (saga == null || string.IsNullOrEmpty(name) || max <= 0) return new SagaEntry[0];
            // Only the newest page is searched, which bounds the search.
            return saga.Page(0, 60).Where(e => e.Args.Contains(name)).Take(max).ToList();
        }
    }
}
