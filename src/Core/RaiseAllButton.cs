namespace VikingColonies.Core
{
    /// <summary>How the raise-every-hut button shows.</summary>
    public enum RaiseAllButton
    {
        None,
        Hidden,
        Start,
        Stop,
        NeedsBuilder
    }
}
