namespace VikingColonies.Core;

/// <summary>Counts a settler's swings and says which ones are worth logging -- the first
/// ten in full, then a summary every fiftieth.</summary>
public sealed class SwingTally
{
    public const int DetailedSwings = 10;
    public const int SummaryEvery = 50;

    public int Swings { get; private set; }
    public int HitTarget { get; private set; }
    public int HitOther { get; private set; }
    public int HitNothing { get; private set; }

    public SwingLogKind Record(SwingResult result)
    {
        Swings++;
        if (result == SwingResult.HitTarget) HitTarget++;
        else if (result == SwingResult.HitOther) HitOther++;
        else HitNothing++;

        // Swings 1 to 10 log in full; after that only swings 50, 100, 150 and so on log a summary.
        if (Swings <= DetailedSwings) return SwingLogKind.Detail;
        return Swings % SummaryEvery == 0 ? SwingLogKind.Summary : SwingLogKind.None;
    }
}
