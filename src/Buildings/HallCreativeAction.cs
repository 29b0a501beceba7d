/*
 * The creative changes a player may ask of the town hall: set its level, add settlers, or turn
 * the colony's eating off and on. Sent over the network as their number.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// A creative change to the town hall (see TownHallModule.RequestCreative).
    /// </summary>
    public enum HallCreativeAction
    {
        SetLevel,
        AddSettlers,
        EatOff
    }
}
