/*
 * Three states of a settling move; the default value is Moving, the first member.
 */
namespace VikingColonies.Core
{
    public enum SettleState { Moving, Settled, GaveUp }
}
