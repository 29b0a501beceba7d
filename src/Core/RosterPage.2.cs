using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Paging the settler roster.
    /// </summary>
    public static class RosterPage
    {
        /// <summary>
        /// The page of the roster a panel is showing: the same rows in the same order every time,
        /// by name.
        /// </summary>
        public static IReadOnlyList<RosterEntry> Rows(IReadOnlyList<RosterEntry> entries, int page, int perPage)
        {
            // A bad page size or negative page gives an empty page, not an error.
            if (entries == null || perPage <= 0 || page < 0)
            {
                return new List<RosterEntry>();
            }
            // Null rows dropped and sorted ignoring case, so page rows do not shift with input
            // order.
            return entries.Where(e => e != null)
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Skip(page * perPage).Take(perPage).ToList();
        }

        /// <summary>
        /// How many pages the roster needs, at least one.
        /// </summary>
        public static int Pages(int count, int perPage)
        {
            // Ceiling division: 7 rows at 3 per page give 3 pages; an empty roster still has one.
            return perPage <= 0 ? 1 : System.Math.Max(1, (count + perPage - 1) / perPage);
        }

        /// <summary>
        /// The page kept within the pages there are, never past the end.
        /// </summary>
        public static int ClampPage(int page, int count, int perPage)
        {
            // With no rows Pages is 1, so the page clamps to 0.
            return System.Math.Max(0, System.Math.Min(page, Pages(count, perPage) - 1));
        }

        /// <summary>
        /// The chosen id when that person is still in the roster, empty when they are not.
        /// </summary>
        public static string KeepChoice(string chosenId, IReadOnlyList<RosterEntry> entries)
        {
            return !string.IsNullOrEmpty(chosenId) && entries != null
                && entries.Any(e => e != null && e.CitizenId == chosenId) ? chosenId : "";
        }
    }
}
