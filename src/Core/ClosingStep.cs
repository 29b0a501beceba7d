namespace VikingColonies.Core
{
    /// <summary>What a closing hut does next: wait, open again, or be taken down.</summary>
    public enum ClosingStep
    {
        Wait,
        Reopen,
        TakeDown
    }
}
