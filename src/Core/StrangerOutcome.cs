/*
 * Outcomes for a stranger; Refused is zero, so an unset value reads as Refused, not NotReached.
 */
namespace VikingColonies.Core
{
    public enum StrangerOutcome { Refused, NotRefused, NotReached }
}
