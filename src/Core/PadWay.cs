/*
 * Names four gamepad directions; Up, the first, is the default value.
 */
namespace VikingColonies.Core
{
    /// <summary>A gamepad direction.</summary>
    public enum PadWay
    {
        Up,
        Down,
        Left,
        Right
    }
}
