/*
 * Pages a list by whole pages. Pages counts them by rounding up, Clamp keeps a page number inside
 * them, and Slice takes that page's rows, so an out-of-range page shows the nearest real one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// How a list that grows with no limit is shown, a screenful at a time.
    /// </summary>
    public static class ListPage
    {
        /// <summary>How many screenfuls a pile needs; never fewer than one, so an empty pile still has a page.</summary>
        public static int Pages(int count, int perPage)
        {
            // This is rounded-up division: 11 rows at 5 a page give 3 pages, and 0 rows give 1. A
            // page size of zero or less counts as one page.
            return perPage > 0 ? Math.Max(1, (count + perPage - 1) / perPage) : 1;
        }

        /// <summary>The page number, kept within the pages there are.</summary>
        public static int Clamp(int page, int count, int perPage)
        {
            return Math.Max(0, Math.Min(page, Pages(count, perPage) - 1));
        }

        /// <summary>The part of the pile that is on the screen for the page given.</summary>
        public static IReadOnlyList<T> Slice<T>(IReadOnlyList<T> rows, int page, int perPage)
        {
            if (rows == null || perPage <= 0) return new List<T>();
            return rows.Skip(Clamp(page, rows.Count, perPage) * perPage).Take(perPage).ToList();
        }
    }
}
