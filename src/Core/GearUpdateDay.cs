using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// The update day of settlers' gear: once, a working settler whose record keeps no gear of its
    /// own is given the tools the colony would have lent for the job.
    /// </summary>
    public static class GearUpdateDay
    {
        /// <summary>Due on a record that keeps no gear of its own yet, for a settler at work.</summary>
        public static bool Due(bool ownGear, bool employed, bool ready) => !ownGear && employed && ready;

        /// <summary>A record without work has nothing to be given: it is done at once.</summary>
        public static bool NothingToKeep(bool ownGear, bool employed) => !ownGear && !employed;

        /// <summary>A job working with several kinds of tool (the builder) waits for the second part
        /// of the update, which gives them one by one as the work asks for them.</summary>
        public static bool WaitsForPart2(string job) => GearRules.Needs(job).Count > 1;

        /// <summary>
        /// The tools given: for each kind the job needs and the settler doesn't carry yet, what the
        /// colony would have lent; a lumberjack lent no axe gets the floor axe. Null for a job with
        /// no tools, so the record is looked at again.
        /// </summary>
        public static List<string> Gifts(string job, IDictionary<GearKind, string> lent, string floorAxe,
            IEnumerable<GearKind> carried)
        {
            IReadOnlyList<GearKind> needs = GearRules.Needs(job);
            if (needs.Count == 0) return null;
            var have = new HashSet<GearKind>(carried ?? Enumerable.Empty<GearKind>());
            var given = new List<string>();
            foreach (GearKind kind in needs)
            {
                if (have.Contains(kind)) continue;
                if (lent != null && lent.TryGetValue(kind, out string prefab) && !string.IsNullOrEmpty(prefab))
                    given.Add(prefab);
                else if (kind == GearKind.Axe && job == "lumberjack" && !string.IsNullOrEmpty(floorAxe))
                    given.Add(floorAxe);
            }
            return given;
        }

        /// <summary>The lumberjack's lent axe: the best one found if it is at least the floor
        /// axe's tier, else none (the floor axe is given instead).</summary>
        public static string AxeLent(string bestPrefab, int bestTier, int floorTier)
            => bestTier >= floorTier ? bestPrefab ?? "" : "";

        /// <summary>The log line of what a settler was given.</summary>
        public static string LogLine(string name, string job, IEnumerable<string> given)
            => "Update day: " + name + " (" + job + ") now owns " + string.Join(", ", given);
    }
}
