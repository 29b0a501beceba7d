namespace VikingColonies.Core
{
    /// <summary>
    /// How many pieces came up and how many fell over.
    /// </summary>
    public sealed class BuildTally
    {
        /// <summary>Lines written with full detail before the tally thins out.</summary>
        public const int DetailedEvents = 10;
        public const int SummaryEvery = 50;

        public int Placed { get; private set; }
        public int Fell { get; private set; }

        /// <summary>
        /// Counts one outcome and says what, if anything, goes into the log now.
        /// </summary>
        public SwingLogKind Record(BuildOutcome outcome)
        {
            if (outcome == BuildOutcome.Placed) Placed++; else Fell++;
            int events = Placed + Fell;
            // The first 10 outcomes each get a full line; after that only every 50th total (50,
            // 100, ...) writes a summary.
            if (events <= DetailedEvents) return SwingLogKind.Detail;
            return events % SummaryEvery == 0 ? SwingLogKind.Summary : SwingLogKind.None;
        }
    }
}
