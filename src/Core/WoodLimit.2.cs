using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Whether a hut may keep chopping: the colony's own wood cap. Once the chests
    /// hold this much, the hut stops chopping. 0 means no cap of its own.
    /// </summary>
    public static class WoodLimit
    {
        public static readonly int[] Options = { 0, 200, 500, 1000 };

        public static int Next(int current)
        {
            int i = Array.IndexOf(Options, current);
            // Steps round the options: 1000 goes back to 0, and a value not listed restarts at 0.
            return i >= 0 ? Options[(i + 1) % Options.Length] : Options[0];
        }

        /// <summary>Whether the chests hold at least <paramref name="limit"/>; a limit
        /// of 0 is never enough.</summary>
        public static bool Enough(int limit, int woodInChests) => limit > 0 && woodInChests >= limit;
    }
}
