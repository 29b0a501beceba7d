namespace VikingColonies.Core
{
    /// <summary>What a cook is working on.</summary>
    public enum CookWork
    {
        None,
        Breakfast,
        Feast,
        List
    }
}
