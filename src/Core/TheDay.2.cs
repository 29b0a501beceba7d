namespace VikingColonies.Core;

/// <summary>Day, evening or night.</summary>
public static class TheDay
{
    /// <summary>The fraction of the day, [0, 1], at which evening starts.</summary>
    public const float EveningStart = 0.7f;

    public static DayPhase Phase(float fraction, bool night) =>
        night ? DayPhase.Night : EveningStart <= fraction && fraction < 0.75f ? DayPhase.Evening : DayPhase.Day;
}
