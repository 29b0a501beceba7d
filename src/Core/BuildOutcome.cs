/*
 * Lists whether a build was placed or fell; Placed is the default.
 */
namespace VikingColonies.Core
{
    public enum BuildOutcome
    {
        Placed,
        Fell
    }
}
