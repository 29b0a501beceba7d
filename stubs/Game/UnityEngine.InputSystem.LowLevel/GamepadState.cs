// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadState: a whole pad state to queue; new, every button is up and both sticks centred.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct GamepadState
    {
        /// <summary>One bit a button, by GamepadButton.</summary>
        public uint buttons;

        public Vector2 leftStick;

        public Vector2 rightStick;

        public float leftTrigger;

        public float rightTrigger;

        public GamepadState(params GamepadButton[] buttons) : this()
        {
            foreach (var button in buttons) this.buttons |= 1u << (int)button;
        }

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }

        internal bool IsDown(GamepadButton button) => (buttons & (1u << (int)button)) != 0;
    }
}
