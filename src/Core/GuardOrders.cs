namespace VikingColonies.Core
{
    /// <summary>A watchtower's standing orders for its guards: walk their rounds (Patrol, which the
    /// round rules call Auto), or hold the post.</summary>
    public enum GuardOrders
    {
        Patrol,
        Auto = Patrol,
        HoldPost
    }
}
