namespace VikingColonies.Core
{
    /// <summary>The huts a quick start raises.</summary>
    public enum QuickHut
    {
        Builder,
        Lumberjack,
        Longhouse
    }
}
