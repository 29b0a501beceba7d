/*
 * Ranks workers by sorted id to decide who must wait for a place at a full building.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Who waits when there are more workers than a building has places for.
    public static class WorkerPlaces
    {
        // The first ``capacity`` distinct ids in ordinal order take the places; the rest
        // wait. Empty and duplicate ids are dropped first, so every client agrees.
        public static bool Waits(IEnumerable<string> workerIds, string id, int capacity)
        {
            if (workerIds == null || string.IsNullOrEmpty(id)) return false;
            List<string> distinct = workerIds
                .Where(w => !string.IsNullOrEmpty(w)).Distinct(System.StringComparer.Ordinal)
                .OrderBy(w => w, System.StringComparer.Ordinal).ToList();
            int rank = distinct.IndexOf(id);
            // Ids b, a, c with capacity 2 sort to a, b, c, so c waits; an id not in the list never
            // waits, and a negative capacity makes everyone wait.
            return rank >= 0 && rank >= System.Math.Max(0, capacity);
        }
    }
}
