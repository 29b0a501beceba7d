namespace VikingColonies.Core
{
    /// <summary>A settler's or a colony's mood in bands, from worst to best.</summary>
    public enum MoodLevel
    {
        Miserable,
        Unhappy,
        Neutral,
        Content,
        Joyful
    }
}
