/*
 * Cycles a wood limit through fixed steps and says when the chests hold enough wood to stop.
 */
namespace VikingColonies.Core
{
    public static class WoodLimit
    {
        // The steps a press cycles through, from the biggest amount back to none.
        public static readonly int[] Options = { 0, 200, 500, 1000 };

        public static int Next(int current)
        {
            int i = System.Array.IndexOf(Options, current);
            // 1000 wraps round to 0, and a value not among the steps, such as 300, also goes to 0.
            return Options[i >= 0 ? (i + 1) % Options.Length : 0];
        }

        // 0 never holds them back.
        public static bool Enough(int limit, int woodInChests)
        {
            return limit > 0 && woodInChests >= limit;
        }
    }
}
