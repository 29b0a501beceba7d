// Stand-in for UnityEngine.InputSystem.Mouse: the machine's mouse, still and with no button down unless a state says otherwise.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Derives straight from InputDevice here, whereas Unity's Mouse derives from Pointer and also
    /// has back and forward buttons.
    /// </summary>
    public class Mouse : InputDevice
    {
        private static Mouse s_current;

        public Mouse() : base("Mouse")
        {
            position = Control(new Vector2Control("position"));
            delta = Control(new Vector2Control("delta"));
            scroll = Control(new Vector2Control("scroll"));
            leftButton = Control(new ButtonControl("leftButton"));
            rightButton = Control(new ButtonControl("rightButton"));
            middleButton = Control(new ButtonControl("middleButton"));
        }

        /// <summary>The mouse, there from the start.</summary>
        public static Mouse current
        {
            get
            {
                InputSystem.EnsureStarted();
                return s_current;
            }
        }

        public Vector2Control position { get; }

        public Vector2Control delta { get; }

        public Vector2Control scroll { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        public override void MakeCurrent()
        {
            s_current = this;
        }

        internal override void OnRemoved()
        {
            if (s_current == this) s_current = null;
        }

        internal override void ApplyState(object state, int frame)
        {
            if (!(state is MouseState mouse)) return;
            position.Write(mouse.position, frame);
            delta.Write(mouse.delta, frame);
            scroll.Write(mouse.scroll, frame);
            leftButton.Write(mouse.IsDown(MouseButton.Left), frame);
            rightButton.Write(mouse.IsDown(MouseButton.Right), frame);
            middleButton.Write(mouse.IsDown(MouseButton.Middle), frame);
            MakeCurrent();
        }
    }
}
