/*
 * Holds a map from computer id to player id. Replace rebuilds it whole from a saved pair of
 * parallel lists, and CopyTo writes it back out the same way. 0 means none on both sides. Asker
 * prefers the loaded player and consults the map only when that is 0.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The mirror also holds the player minted for each computer the instant that computer is
    /// remembered, in the same save — so a computer never stands between the world file and a player
    /// that is not yet on disk.
    /// </summary>
    public sealed class ComputerPlayerMap
    {
        private readonly Dictionary<long, long> _players = new Dictionary<long, long>();

        public int Count { get { return _players.Count; } }

        /// <summary>The player minted for this computer, or 0 when none is recorded.</summary>
        public long PlayerOf(long computer)
        {
            return _players.TryGetValue(computer, out var player) ? player : 0;
        }

        /// <summary>Take a loaded file in, dropping anything that is not a complete pair: the sides
        /// are written together, so a lopsided save is damaged and must answer as nothing rather than
        /// as whatever happened to be readable. True when what comes back differs from what was held.</summary>
        public bool Replace(IList<long> computers, IList<long> players)
        {
            var next = new Dictionary<long, long>();
            // Null lists, or lists of different lengths, leave next empty, so the map is cleared.
            // Pairs with a 0 on either side are dropped, and a computer that repeats keeps its
            // last player.
            if (computers != null && players != null && computers.Count == players.Count)
            {
                for (var i = 0; i < computers.Count; i++)
                {
                    if (computers[i] == 0 || players[i] == 0) { continue; }
                    next[computers[i]] = players[i];
                }
            }

            // Change is judged before overwriting: either a different count or any computer whose
            // held player differs. Since zeros are never stored, PlayerOf returning 0 always
            // counts as a difference here.
            var changed = next.Count != _players.Count;
            if (!changed)
            {
                foreach (var pair in next)
                {
                    if (PlayerOf(pair.Key) != pair.Value) { changed = true; break; }
                }
            }

            _players.Clear();
            foreach (var pair in next) { _players[pair.Key] = pair.Value; }
            return changed;
        }

        /// <summary>
        /// Who should answer after a reload. A player that was kept answers as itself. One taken off the
        /// network comes back with no player object at all until the host's world file has added one,
        /// and there may be none there if it was never saved — so the player for the same computer,
        /// taken from the mirror the host wrote in the same save, stands in.
        /// </summary>
        public static long Asker(long loadedPlayer, long computer, ComputerPlayerMap map)
        {
            if (loadedPlayer != 0) { return loadedPlayer; }
            return map == null ? 0 : map.PlayerOf(computer);
        }

        /// <summary>Fill two parallel lists with the map, computers and players in step.</summary>
        public void CopyTo(List<long> computers, List<long> players)
        {
            // Appends to both lists without clearing them, in dictionary order, so only empty
            // lists end up holding exactly the map; index i of one pairs with index i of the
            // other.
            foreach (var pair in _players)
            {
                computers.Add(pair.Key);
                players.Add(pair.Value);
            }
        }
    }
}
