/*
 * Six TreesLeft cases; None is zero, so an unset value reads as None.
 */
namespace VikingColonies.Core
{
    public enum TreesLeft { None, ByBuildings, ByAreas, Planted, NotOnList, NeedsAxe }
}
