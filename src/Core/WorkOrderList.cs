/*
 * Orders work-order rows for the read-out and picks the one that holds first place. Sorted and
 * FirstOne read the same First value. TakesFirstOff also refuses an order whose First runs well
 * ahead of its arriving delivery, as WaitsOnYou decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // The work-order read-out: its order, and which order is marked first.
    public sealed class WorkOrderRow
    {
        public string BuildingId = "";
        public double First;
        public bool Paused;
        public double Created;
        public bool Later;
        // Until when a delivery for this order is still arriving.
        public double LeftUntil;
    }

    public static class WorkOrderList
    {
        public static List<WorkOrderRow> Sorted(IEnumerable<WorkOrderRow> rows)
        {
            // Keys in turn: live before paused, rows with First before those without, highest
            // First first, then among rows without First non-Later before Later, then oldest
            // Created, then id.
            return rows.Where(r => r != null)
                .OrderBy(r => r.Paused ? 1 : 0).ThenBy(r => r.First > 0 ? 0 : 1)
                .ThenByDescending(r => r.First).ThenBy(r => r.First > 0 || !r.Later ? 0 : 1)
                .ThenBy(r => r.Created).ThenBy(r => r.BuildingId, StringComparer.Ordinal).ToList();
        }

        // The live order with the highest First; paused orders are left out.
        public static string FirstOne(IEnumerable<WorkOrderRow> rows)
        {
            return rows
                .Where(r => r != null && !r.Paused && r.First > 0)
                .OrderByDescending(r => r.First).Select(r => r.BuildingId).FirstOrDefault();
        }

        public static bool TakesFirstOff(IEnumerable<WorkOrderRow> rows, string chosenId)
        {
            if (string.IsNullOrEmpty(chosenId)) return false;
            WorkOrderRow r = rows
                .FirstOrDefault(x => x != null && x.BuildingId == chosenId);
            return r != null && r.First > 0 && !r.Paused && !WaitsOnYou(r);
        }

        // An order whose First lies at least five minutes before its delivery arrives.
        public static bool WaitsOnYou(WorkOrderRow row)
        {
            // A LeftUntil of zero or less means nothing is arriving; with LeftUntil 1000, a First
            // of 700 waits and 701 does not.
            return row != null && row.LeftUntil > 0 && row.First <= row.LeftUntil - 300.0;
        }
    }
}
