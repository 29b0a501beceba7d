using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>One row of the order board.</summary>
    public sealed class WorkOrderRow
    {
        public string BuildingId = "";
        /// <summary>When work on it first started; 0 if it never has.</summary>
        public double First;
        public bool Paused;
        /// <summary>When it was entered.</summary>
        public double Created;
        public bool Later;
    }

    public static class WorkOrderList
    {
        public static List<WorkOrderRow> Sorted(IEnumerable<WorkOrderRow> rows)
        {
            // Null rows are dropped. First of zero or less counts as never started, and Later only
            // orders rows that have not started.
            return rows.Where(r => r != null)
                       .OrderBy(r => r.Paused ? 1 : 0)                    // running above paused
                       .ThenBy(r => r.First > 0d ? 0 : 1)                 // started above not started
                       .ThenByDescending(r => r.First)                    // most recently started first
                       .ThenBy(r => r.First > 0d || !r.Later ? 0 : 1)     // unstarted: not later above later
                       .ThenBy(r => r.Created)                            // oldest entry first
                       .ThenBy(r => r.BuildingId, StringComparer.Ordinal) // a stable tie-break
                       .ToList();
        }
    }
}
