/*
 * Lists the outcomes of a step back; Stay is the default value.
 */
namespace VikingColonies.Core
{
    public enum BackStep
    {
        Stay,
        Step,
        StandHere
    }
}
