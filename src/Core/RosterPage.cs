/*
 * Sorts and pages the roster of folk for display, and keeps the paging state valid as folk come
 * and go. Rows sorts the folk and then takes one page, Pages and ClampPage keep a page number
 * among the pages that exist, NextOrder cycles the sort choice, and KeepChoice drops a selection
 * once its folk has left.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The folk one page of the roster holds, and the paging around it.
    /// </summary>
    public static class RosterPage
    {
        /// <summary>
        /// The rows of one page, ordered by name.
        /// </summary>
        public static IReadOnlyList<RosterEntry> Rows(
                IReadOnlyList<RosterEntry> entries, int page, int perPage)
        {
            return Rows(entries, page, perPage, RosterOrder.Name);
        }

        /// <summary>
        /// The rows of one page in the player's preferred order.
        ///
        /// <para><see cref="RosterOrder.Mood"/> sorts by mood, an unknown mood
        /// last.  <see cref="RosterOrder.Job"/> sorts by what a folk is doing,
        /// folk with no work last; <paramref name="jobName"/> turns a job id
        /// into words.  Ties go by name.</para>
        ///
        /// <para><see cref="RosterOrder.NeedsYou"/> takes its order from
        /// IdleReasons.NeedsYouOrder with <paramref name="listed"/>; without
        /// it, the page falls back to name order.</para>
        /// </summary>
        public static IReadOnlyList<RosterEntry> Rows(
                IReadOnlyList<RosterEntry> entries, int page, int perPage,
                RosterOrder order, Func<string, string> jobName = null, Func<RosterEntry, IdleReason> listed = null,
                Func<RosterEntry, double> heldSeconds = null)
        {
            var job = jobName ?? (id => id ?? "");
            // A null list, a page size of zero or less, or a negative page gives an empty page
            // instead of an error.
            if (entries == null || perPage <= 0 || page < 0)
                return new List<RosterEntry>();

            // NeedsYou without a listed function falls through to the default case and is ordered
            // by name.
            if (order == RosterOrder.NeedsYou && listed != null)
                return IdleReasons.NeedsYouOrder(entries, listed, heldSeconds ?? (_ => 0))
                    .Skip(page * perPage).Take(perPage).ToList();

            IOrderedEnumerable<RosterEntry> ordered;
            // Null entries are left out of every order below.
            var known = entries.Where(e => e != null);
            switch (order)
            {
                case RosterOrder.Mood:
                    // The first key puts mood -1 after every known mood, so moods 3, -1 and 1 come
                    // out as 1, 3, -1.
                    ordered = known.OrderBy(e => e.Mood == -1 ? 1 : 0)
                        .ThenBy(e => e.Mood);
                    break;
                case RosterOrder.Job:
                    // A folk with no job id, or one whose id turns into no words, goes last; the
                    // rest sort by the words shown, ignoring case.
                    ordered = known.OrderBy(e => string.IsNullOrEmpty(e.Job) || job(e.Job).Length == 0 ? 1 : 0)
                        .ThenBy(e => job(e.Job), StringComparer.CurrentCultureIgnoreCase);
                    break;
                default:
                    // A constant key keeps every folk tied, so the name below is the only order in
                    // effect.
                    ordered = known.OrderBy(e => 0);
                    break;
            }

            // Names compare ordinally and ignore case, and they break ties for every order.
            return ordered
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Skip(page * perPage).Take(perPage)
                .ToList();
        }

        /// <summary>The order after this one, for turning through them.</summary>
        /// <returns>The order after this one.  Without moods, Name steps past Mood to Job.</returns>
        public static RosterOrder NextOrder(RosterOrder order, bool moods = true)
        {
            switch (order)
            {
                // The cycle runs Name, Mood, Job, NeedsYou and back to Name; NeedsYou and any
                // other value lead to Name.
                case RosterOrder.Job: return RosterOrder.NeedsYou;
                case RosterOrder.Mood: return RosterOrder.Job;
                case RosterOrder.Name: return moods ? RosterOrder.Mood : RosterOrder.Job;
            }
            return RosterOrder.Name;
        }

        /// <summary>How many pages a roster of this many folk makes.  Always at least one.</summary>
        public static int Pages(int count, int perPage)
        {
            // Ceiling division: 21 folk at 10 a page make 3 pages, and no folk still make 1.
            return perPage > 0 ? Math.Max(1, (count + perPage - 1) / perPage) : 1;
        }

        /// <summary>
        /// A page number brought back within the roster that is left.
        /// </summary>
        public static int ClampPage(int page, int count, int perPage)
        {
            // Page 5 with 12 folk at 10 a page becomes 1, the last page, and a negative page
            // becomes 0.
            return Math.Max(0, Math.Min(page, Pages(count, perPage) - 1));
        }

        /// <summary>
        /// The chosen folk, if still on the roster — or nothing, when they have
        /// left.
        /// </summary>
        public static string KeepChoice(string chosenId, IReadOnlyList<RosterEntry> entries)
        {
            // Ids must match exactly, case included, and a null or empty id gives an empty string.
            return !string.IsNullOrEmpty(chosenId)
                && entries != null
                && entries.Any(e => e != null && e.CitizenId == chosenId)
                ? chosenId
                : "";
        }
    }
}
