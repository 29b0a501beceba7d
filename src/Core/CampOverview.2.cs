using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What the camp window says about the camp as a whole: the first few settlers by name, and the
    /// weightiest mood reasons across settlers.
    /// </summary>
    public static class CampOverview
    {
        /// <summary>
        /// The first <paramref name="shown"/> names and how many there were over. An empty camp has no
        /// first settlers.
        /// </summary>
        public static IReadOnlyList<string> FirstNames(IReadOnlyList<string> names, int shown, out int more)
        {
            names = names ?? new string[0];
            // Negative shown gives zero names; shown above the count is cut to the count, so more
            // is never below zero.
            int n = Math.Max(0, Math.Min(shown, names.Count));
            // With 7 names and shown 3, three names come back and more is 4.
            more = names.Count - n;
            return names.Take(n).ToList();
        }

        /// <summary>
        /// Mood reasons summed across settlers by token and name, weightiest first, dropping those
        /// that add up to nothing. Ties in strength keep the order they were first heard.
        /// </summary>
        public static IReadOnlyList<MoodReason> WeightiestReasons(IEnumerable<IReadOnlyList<MoodReason>> perSettler, int max)
        {
            var total = new List<MoodReason>();
            foreach (IReadOnlyList<MoodReason> steps in perSettler ?? Enumerable.Empty<IReadOnlyList<MoodReason>>())
            {
                if (steps == null) continue;
                foreach (MoodReason s in steps)
                {
                    // Entries match on both token and name; the same token with a different name
                    // stays a separate line.
                    int at = total.FindIndex(x => x.Token == s.Token && x.Name == s.Name);
                    // Copies are stored, so summing never changes the settlers' own lists.
                    if (at < 0) total.Add(new MoodReason(s.Token, s.Change, s.Name));
                    else total[at] = new MoodReason(s.Token, total[at].Change + s.Change, s.Name);
                }
            }
            return total
                .Where(s => s.Change != 0)
                .Select((s, order) => new { s, order })
                .OrderByDescending(x => Math.Abs(x.s.Change))
                .ThenBy(x => x.order)
                .Take(Math.Max(0, max))
                .Select(x => x.s)
                .ToList();
        }

        /// <summary>
        /// Up to <paramref name="max"/> lines from the saga's first page of 60 whose arguments
        /// include <paramref name="name"/>.
        /// </summary>
        public static IReadOnlyList<SagaEntry> LinesNaming(SagaLog saga, string name, int max)
        {
            // Max of zero or less, or no name, gives an empty list without reading the saga.
            if (saga == null || string.IsNullOrEmpty(name) || max <= 0) return new SagaEntry[0];
            // Only the first page is searched, so older lines naming the settler are never found.
            return saga.Page(0, 60).Where(e => e.Args.Contains(name)).Take(max).ToList();
        }
    }
}
