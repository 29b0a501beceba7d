/*
 * Reasons a standing spot can be blocked; None is zero, so an unset result reads as None.
 */
namespace VikingColonies.Core
{
    public enum StandBlock { None, Fire, Other, Ground, Water, Height, Door, Own, Room, Wall, NoWay, Unchecked }
}
