/*
 * Four steps declared Wait, AskToMove, MoveOut, PutAside; unset values read as Wait.
 */
namespace VikingColonies.Core
{
    public enum SpaceStep { Wait, AskToMove, MoveOut, PutAside }
}
