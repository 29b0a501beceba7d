/*
 * The creative changes a player may ask of one hut: build it at once, raise it a level, repair
 * it, or supply what its builders still need. Sent over the network as their number.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// A creative change to one hut (see ConstructionModule.RequestCreative).
    /// </summary>
    public enum CreativeAction
    {
        Build,
        Upgrade,
        Repair,
        Supply
    }
}
