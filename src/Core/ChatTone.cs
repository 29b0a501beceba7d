namespace VikingColonies.Core
{
    /// <summary>The spirit a settler answers a chat line in.</summary>
    public enum ChatTone
    {
        None,
        Plain,
        Glad,
        Glum
    }
}
