namespace VikingColonies.Core
{
    /// <summary>The shape of a guard's round.</summary>
    public enum RoundShape
    {
        Loop,
        Full,
        Whole,
        AlternateHuts
    }
}
