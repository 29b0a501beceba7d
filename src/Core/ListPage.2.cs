using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Paging a list: page count, a clamped page, and the rows a page shows, so that a page beyond
    /// the end shows the last page rather than nothing. Zero rows is one empty page, and a
    /// non-positive page length is one page that shows nothing.
    /// </summary>
    public static class ListPage
    {
        /// <summary>
        /// With 10 rows and 3 a page this gives 4 pages; 0 rows still gives 1.
        /// </summary>
        public static int Pages(int count, int perPage) =>
            perPage > 0 ? Math.Max(1, (count + perPage - 1) / perPage) : 1;

        /// <summary>The page as it may stand: never before the first, never past the last.</summary>
        public static int Clamp(int page, int count, int perPage) =>
            Math.Max(0, Math.Min(page, Pages(count, perPage) - 1));

        public static IReadOnlyList<T> Slice<T>(IReadOnlyList<T> rows, int page, int perPage) =>
            rows == null || perPage <= 0
                ? new List<T>()
                : rows.Skip(Clamp(page, rows.Count, perPage) * perPage).Take(perPage).ToList();
    }
}
