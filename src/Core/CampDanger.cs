namespace VikingColonies.Core
{
    /// <summary>What makes a camp site risky: a forest edge, open water or a creature nest (in that order, as CampTakeDown's letters F, W, N).</summary>
    public enum CampDanger
    {
        Forest,
        Water,
        Nest
    }
}
