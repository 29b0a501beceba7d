namespace VikingColonies.Core
{
    /// <summary>A watchtower's standing orders for its guards.</summary>
    public enum GuardOrders
    {
        Patrol,
        HoldPost,
        Auto
    }
}
