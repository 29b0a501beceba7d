/*
 * Five victory phases; None is zero, so an unset phase reads as None.
 */
namespace VikingColonies.Core
{
    public enum VictoryPhase { None, Waiting, Home, Toasted, Lapsed }
}
