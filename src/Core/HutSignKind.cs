namespace VikingColonies.Core
{
    /// <summary>What a hut's sign points at.</summary>
    public enum HutSignKind
    {
        None,
        Tool,
        SiteItem,
        ChestFull,
        Mark
    }
}
