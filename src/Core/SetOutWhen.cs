/*
 * Four cases for when setting out happens; NoOwner is the zero default, and Now is declared last.
 */
namespace VikingColonies.Core
{
    public enum SetOutWhen { NoOwner, NoCamp, WaitGrace, Now }
}
