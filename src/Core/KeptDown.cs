/*
 * Holds pairs of a kept piece and the old piece whose removal releases it. Add parks a pair, and
 * Due hands back every kept piece whose old piece the caller reports as gone, removing it from the
 * list. Clear drops everything parked.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// Pieces that have to come down along with an old one, parked against the old piece until it actually goes.
    /// </summary>
    public sealed class KeptDown
    {
        /// <summary>
        /// Each pair holds the kept index as Key and the old index as Value. A negative Value means
        /// the piece is due at once.
        /// </summary>
        private readonly List<KeyValuePair<int, int>> _waiting = new List<KeyValuePair<int, int>>();

        /// <summary><paramref name="oldIndex"/> is -1 when the piece comes off by itself rather than with an old one.</summary>
        public void Add(int keptIndex, int oldIndex)
        {
            // A negative kept index is silently ignored.
            if (keptIndex >= 0)
            {
                _waiting.Add(new KeyValuePair<int, int>(keptIndex, oldIndex));
            }
        }

        /// <summary>The pieces whose cue has arrived, in the order they were parked.</summary>
        public List<int> Due(System.Func<int, bool> oldTakenAway)
        {
            var due = new List<int>();
            // Walking backwards lets RemoveAt run without skipping entries. Inserting at the front
            // keeps the result in the order the pieces were parked.
            for (var i = _waiting.Count - 1; i >= 0; i--)
            {
                if (_waiting[i].Value < 0 || oldTakenAway(_waiting[i].Value))
                {
                    due.Insert(0, _waiting[i].Key);
                    _waiting.RemoveAt(i);
                }
            }

            return due;
        }

        public void Clear()
        {
            _waiting.Clear();
        }
    }
}
