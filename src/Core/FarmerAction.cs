/*
 * Lists the next steps a farmer may take; each Wait value names what holds his work up.
 */
namespace VikingColonies.Core
{
    /// <summary>What a farmer does next.</summary>
    public enum FarmerAction
    {
        Unemployed,
        Rest,
        Deposit,
        Harvest,
        Plant,
        Cultivate,
        Gather,
        WaitNoField,
        WaitNeedsSeeds,
        WaitNeedsCultivator,
        WaitGrowing,
        WaitStorageFull
    }
}
