namespace VikingColonies.Core;

/// <summary>
/// What a settler does when somebody needs the spot they are standing in.
///
/// Settlers want to get to the same fire, the same bench, the same bed.
/// Nobody projects a body. Putting it aside the moment another settler
/// wants it makes every settler look broken, so they wait first.
/// </summary>
public static class SpaceWait
{
    /// <summary>
    /// How long they wait before taking it on themselves.
    /// Short enough that nobody stands there noticing.
    /// </summary>
    public const float WaitSeconds = 8f;

    /// <summary>
    /// How long they leave for.
    /// </summary>
    public const float AsideSeconds = 30f;

    /// <summary>
    /// How long a settler keeps away once they have been asked.
    /// </summary>
    public const float KeepAwaySeconds = 30f;

    /// <summary>
    /// The next step after waiting this long: ask first, then move out,
    /// and put it aside when asking has not helped or nobody is there to ask.
    /// </summary>
    public static SpaceStep Next(float waited, int steps, bool settlers)
    {
        // Below the wait time nothing happens, whatever else is true.
        if (waited < WaitSeconds)
        {
            return SpaceStep.Wait;
        }

        // With nobody to ask, or after asking and moving out have both been tried, the spot is put
        // aside.
        if (!settlers || steps >= 2)
        {
            return SpaceStep.PutAside;
        }

        // steps 0 asks, steps 1 moves out, steps 2 or more puts aside.
        return steps == 0 ? SpaceStep.AskToMove : SpaceStep.MoveOut;
    }
}
