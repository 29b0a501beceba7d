namespace VikingColonies.Core
{
    /// <summary>What a fire needs: fuel, time to catch, nothing (it burns), or it won't burn.</summary>
    public enum FireNeed
    {
        Fuel,
        Catching,
        Burns,
        WontBurn
    }
}
