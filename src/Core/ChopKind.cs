namespace VikingColonies.Core
{
    /// <summary>What a lumberjack's target is. Unknown (the default) is not yet looked at; None is a thing the catalog doesn't know.</summary>
    public enum ChopKind
    {
        Unknown,
        None,
        Tree,
        Log,
        Stump,
        Other
    }
}
