/*
 * Four steps declared Nothing, Keep, LetGo, Release; an unset value reads as Nothing.
 */
namespace VikingColonies.Core
{
    public enum SeatStep { Nothing, Keep, LetGo, Release }
}
