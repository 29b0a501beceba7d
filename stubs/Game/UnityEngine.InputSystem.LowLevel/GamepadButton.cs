// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadButton: a pad button, by place and by its common names.
namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0,
        DpadDown = 1,
        DpadLeft = 2,
        DpadRight = 3,
        North = 4,
        East = 5,
        South = 6,
        West = 7,
        LeftStick = 8,
        RightStick = 9,
        LeftShoulder = 10,
        RightShoulder = 11,
        Start = 12,
        Select = 13,
        /// <summary>
        /// Unity numbers the triggers 32 and 33; here they follow on at 14 and 15.
        /// </summary>
        LeftTrigger = 14,
        RightTrigger = 15,
        Y = North,
        B = East,
        A = South,
        X = West,
        Triangle = North,
        Circle = East,
        Cross = South,
        Square = West
    }
}
