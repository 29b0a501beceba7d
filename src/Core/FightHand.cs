namespace VikingColonies.Core
{
    /// <summary>What a settler fights with: a held weapon or bare fists.</summary>
    public enum FightHand
    {
        Held,
        Fists
    }
}
