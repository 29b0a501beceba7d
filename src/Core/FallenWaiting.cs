/*
 * Holds fallen lines in arrival order until the colony they belong to takes them, and decides
 * whether a colony may raise a memorial stone and which colony a settler's grave counts towards.
 * FallenWaiting is a bounded queue shared by every colony: Add appends and drops the oldest past
 * Max, and Take removes and returns only one colony's lines. MemorialRules works on plain ids and
 * flags, so it keeps no state.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // Fallen lines waiting for the colony they belong to take them. Kept in memory only.
    public sealed class FallenWaiting
    {
        // A few lines at most: past this the oldest is dropped.
        public const int Max = 50;

        /// <summary>
        /// A list of pairs rather than a dictionary keeps the order of arrival across colonies,
        /// with the oldest at index 0, and lets the same colony or line appear more than once.
        /// </summary>
        private readonly List<System.Collections.Generic.KeyValuePair<string, FallenLine>> _lines =
            new List<System.Collections.Generic.KeyValuePair<string, FallenLine>>();

        public int Count => _lines.Count;

        public void Add(string colonyId, FallenLine line)
        {
            if (string.IsNullOrEmpty(colonyId) || line == null)
            {
                return;
            }
            _lines.Add(new System.Collections.Generic.KeyValuePair<string, FallenLine>(colonyId, line));
            // Trimming always drops from the front, whatever colony it holds. With 50 lines
            // waiting, adding a 51st drops the very first one.
            while (_lines.Count > Max)
            {
                _lines.RemoveAt(0);
            }
        }

        // The lines that fell for this colony, removed once taken. Another colony's are left
        // in place.
        public IReadOnlyList<FallenLine> Take(string colonyId)
        {
            // Copied out with ToList before RemoveAll changes the list. The order of arrival is
            // kept. A colony with nothing waiting, or a null or empty id that Add never stores,
            // gets an empty list.
            List<FallenLine> taken = _lines
                .Where(p => p.Key == colonyId)
                .Select(p => p.Value)
                .ToList();
            if (taken.Count > 0)
            {
                _lines.RemoveAll(p => p.Key == colonyId);
            }
            return taken;
        }
    }

    // Rules for colony memorial stones that do not depend on Valheim's runtime types.
    public static class MemorialRules
    {
        /// <summary>
        /// True only for a non-empty id that no raised stone already names. A null list counts as
        /// no stones at all.
        /// </summary>
        public static bool MayRaise(string colonyId, IEnumerable<string> stoneColonies)
        {
            return !string.IsNullOrEmpty(colonyId)
                && !(stoneColonies ?? Enumerable.Empty<string>()).Contains(colonyId);
        }

        // The colony a settler's grave counts towards when the runestone is raised: the one
        // it is saved under, or, if it never got one, the colony the raiser stands in when the
        // raiser may join it. Otherwise no colony.
        public static string CountsFor(string savedId, bool raiserMayJoin, string standsIn)
        {
            if (!string.IsNullOrEmpty(savedId))
            {
                return savedId;
            }
            // An empty string stands for no colony. It is also returned when the raiser may join
            // but stands in no colony (null).
            return raiserMayJoin ? standsIn ?? "" : "";
        }
    }
}
