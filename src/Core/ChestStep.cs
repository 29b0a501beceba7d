namespace VikingColonies.Core
{
    /// <summary>What a builder does on reaching a chest: take from it, or first go round to its open side.</summary>
    public enum ChestStep
    {
        Take,
        GoRound
    }
}
