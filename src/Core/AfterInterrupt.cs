/*
 * Lists what a walk does after an interrupt; WalkOn is the default value.
 */
namespace VikingColonies.Core
{
    public enum AfterInterrupt
    {
        WalkOn,
        KeepPause,
        NextStop
    }
}
