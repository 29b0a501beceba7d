namespace VikingColonies.Core
{
    /// <summary>The kinds of tool a settler carries for work.</summary>
    public enum GearKind
    {
        None,
        Axe,
        Pickaxe,
        Hoe,
        Cultivator
    }
}
