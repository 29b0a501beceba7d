namespace VikingColonies.Core
{
    /// <summary>What a forager does next.</summary>
    public enum ForagerAction
    {
        Unemployed,
        Rest,
        Deposit,
        Pick,
        Gather,
        WaitNothingToPick,
        WaitStorageFull
    }
}
