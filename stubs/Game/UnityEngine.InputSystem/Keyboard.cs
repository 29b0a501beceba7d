// Stand-in for UnityEngine.InputSystem.Keyboard: the machine's keyboard, every key up unless a state says otherwise.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// There is no ApplyState override, so a queued keyboard state changes no key here, whereas
    /// Unity's Keyboard takes in a KeyboardState.
    /// </summary>
    public class Keyboard : InputDevice
    {
        private static Keyboard s_current;

        /// <summary>
        /// Only these thirteen keys exist here, while Unity's Keyboard also has letter, digit,
        /// arrow and function keys.
        /// </summary>
        public Keyboard() : base("Keyboard")
        {
            escapeKey = Control(new KeyControl("escape"));
            enterKey = Control(new KeyControl("enter"));
            spaceKey = Control(new KeyControl("space"));
            tabKey = Control(new KeyControl("tab"));
            leftShiftKey = Control(new KeyControl("leftShift"));
            rightShiftKey = Control(new KeyControl("rightShift"));
            shiftKey = Control(new KeyControl("shift"));
            leftCtrlKey = Control(new KeyControl("leftCtrl"));
            rightCtrlKey = Control(new KeyControl("rightCtrl"));
            ctrlKey = Control(new KeyControl("ctrl"));
            leftAltKey = Control(new KeyControl("leftAlt"));
            rightAltKey = Control(new KeyControl("rightAlt"));
            altKey = Control(new KeyControl("alt"));
        }

        /// <summary>The keyboard, there from the start.</summary>
        public static Keyboard current
        {
            get
            {
                InputSystem.EnsureStarted();
                return s_current;
            }
        }

        public KeyControl escapeKey { get; }

        public KeyControl enterKey { get; }

        public KeyControl spaceKey { get; }

        public KeyControl tabKey { get; }

        public KeyControl leftShiftKey { get; }

        public KeyControl rightShiftKey { get; }

        /// <summary>Down while either shift key is.</summary>
        public KeyControl shiftKey { get; }

        public KeyControl leftCtrlKey { get; }

        public KeyControl rightCtrlKey { get; }

        public KeyControl ctrlKey { get; }

        public KeyControl leftAltKey { get; }

        public KeyControl rightAltKey { get; }

        public KeyControl altKey { get; }

        public override void MakeCurrent()
        {
            s_current = this;
        }

        internal override void OnRemoved()
        {
            if (s_current == this) s_current = null;
        }
    }
}
