// Stand-in for UnityEngine.InputSystem.LowLevel.MouseState: a whole mouse state to queue.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct MouseState
    {
        public Vector2 position;

        public Vector2 delta;

        public Vector2 scroll;

        /// <summary>One bit a button, by MouseButton.</summary>
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            if (state) buttons |= (ushort)(1 << (int)button);
            else buttons &= (ushort)~(1 << (int)button);
            return this;
        }

        internal bool IsDown(MouseButton button) => (buttons & (1 << (int)button)) != 0;
    }
}
