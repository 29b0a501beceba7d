namespace VikingColonies.Core
{
    /// <summary>The part of the day.</summary>
    public enum DayPhase
    {
        Day,
        Evening,
        Night
    }
}
