namespace VikingColonies.Core
{
    /// <summary>The things a settler's pastime is done at.</summary>
    public enum Prop
    {
        None,
        Target,
        Dummy,
        Table,
        Pole,
        Fire,
        Trophy,
        MapTable,
        Tame
    }
}
