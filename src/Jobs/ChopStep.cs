/*
 * Chop states; Idle is zero, and Unreachable and CantDamage are declared last.
 */
namespace VikingColonies.Jobs
{
    public enum ChopStep { Idle, Walking, Swinging, Unreachable, CantDamage }
}
