/*
 * Counts an activity's swings by result and tells the caller, for each swing, whether to log it in
 * detail, not at all, or as a running summary.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// The running counts of an activity's swings: what a watcher can decide
    /// from a log, written separately so the arithmetic is tested without
    /// the game.
    /// </summary>
    public sealed class SwingTally
    {
        /// <summary>
        /// How many swings are reported one by one before the log reports
        /// every fiftieth.
        /// </summary>
        public const int DetailedSwings = 10;

        /// <summary>
        /// How often a total is reported once the detailed swings are over.
        /// </summary>
        public const int SummaryEvery = 50;

        public int Swings { get; private set; }
        public int HitTarget { get; private set; }
        public int HitOther { get; private set; }
        public int HitNothing { get; private set; }

        /// <summary>
        /// Counts one swing and says how that swing should be reported.
        /// </summary>
        public SwingLogKind Record(SwingResult result)
        {
            Swings++;

            // Any result that is not one of the two hits counts as hitting nothing, so the three
            // counts always add up to Swings.
            if (result == SwingResult.HitTarget) { HitTarget++; }
            else if (result == SwingResult.HitOther) { HitOther++; }
            else { HitNothing++; }

            // Swings 1 to 10 are logged in detail. After that only swings 50, 100, 150 and so on
            // give a summary, and all the others give none.
            if (Swings <= DetailedSwings) { return SwingLogKind.Detail; }
            if (Swings % SummaryEvery != 0) { return SwingLogKind.None; }
            return SwingLogKind.Summary;
        }
    }
}
