/*
 * Gathers every non-empty piece name from the building tools' lists into one case-sensitive set,
 * skipping null lists. Allows is then a single lookup, and a name found on several lists counts
 * once.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    // The pieces a settler can build: the names on the building tools' lists.
    public sealed class BuildablePieces
    {
        public BuildablePieces(IEnumerable<IEnumerable<string>> toolLists)
        {
            if (toolLists == null) return;
            foreach (var list in toolLists)
            {
                if (list == null) continue;
                foreach (var name in list)
                    if (!string.IsNullOrEmpty(name)) _names.Add(name);
            }
        }

        public int  Count                  { get { return _names.Count; } }
        /// <summary>
        /// A null or empty prefab name is never allowed.
        /// </summary>
        public bool Allows(string prefab)  { return !string.IsNullOrEmpty(prefab) && _names.Contains(prefab); }

        private readonly HashSet<string> _names = new HashSet<string>(System.StringComparer.Ordinal);
    }
}
