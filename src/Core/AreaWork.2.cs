/*
 * Lists how area work is carried out; Round is the default value.
 */
namespace VikingColonies.Core
{
    public enum AreaWork
    {
        Round,
        AreasThenRound,
        AreasOnly,
        WaitNotLoaded,
        WaitNoCorner
    }
}
