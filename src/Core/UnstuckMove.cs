/*
 * Unstuck moves; None is the zero default, and Hop and Sidestep are the moves.
 */
namespace VikingColonies.Core
{
    public enum UnstuckMove { None, Hop, Sidestep }
}
