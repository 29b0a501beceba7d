using System.Collections.Generic;

namespace VikingColonies.Core
{
    // Pieces held back until an old piece has been taken away.
    public sealed class KeptDown
    {
        /// <summary>
        /// Pairs of kept index and the old index it waits for.
        /// </summary>
        private readonly List<KeyValuePair<int, int>> _waiting = new List<KeyValuePair<int, int>>();

	        /// <summary>
	        /// Remembers a piece held back until the old piece <paramref name="oldIndex"/> is
	        /// taken away; an old index below zero is due at once.  Nothing is remembered for
	        /// a kept index below zero.
	        /// </summary>
        public void Add(int keptIndex, int oldIndex)
        {
            if (keptIndex >= 0)
            {
                _waiting.Add(new KeyValuePair<int, int>(keptIndex, oldIndex));
            }
        }

	        /// <summary>
	        /// The held pieces that are due now, in the order they were added, and forgets them.
	        /// </summary>
	        public List<int> Due(System.Func<int, bool> oldTakenAway)
	        {
	            List<int> due = new List<int>();
	            // Walked from the end so RemoveAt keeps earlier indices valid; Insert(0) restores
	            // the order they were added in.
	            for (int i = _waiting.Count - 1; i >= 0; i--)
	            {
                KeyValuePair<int, int> held = _waiting[i];
                if (held.Value < 0 || oldTakenAway(held.Value))
                {
                    due.Insert(0, held.Key);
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
