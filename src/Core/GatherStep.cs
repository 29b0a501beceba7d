namespace VikingColonies.Core
{
    /// <summary>The next step of a gathering walk.</summary>
    public enum GatherStep
    {
        Walk,
        PickUp,
        Wait,
        GiveUp
    }
}
