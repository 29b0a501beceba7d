/*
 * Lists the stages of a build; Waiting is the default value.
 */
namespace VikingColonies.Core
{
    public enum BuildState
    {
        Waiting,
        Building,
        Done,
        Clearing,
        Shaping
    }
}
