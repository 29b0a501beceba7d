namespace VikingColonies.Core
{
    /// <summary>The shapes of hat a settler's outfit can carry.</summary>
    public enum HatShape
    {
        None,
        SimpleCap,
        FurCap,
        StrawHat,
        FishingHat,
        Headband,
        LeatherHelmet,
        TiedScarf,
        TwistedScarf,
        ExtravagantCap
    }
}
