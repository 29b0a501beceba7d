// Stand-in for UnityEngine.InputSystem.Gamepad: a game pad; none is there until one is added, and an added one is up and centred until a state comes.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> s_all = new List<Gamepad>();

        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Control(new ButtonControl("buttonSouth"));
            buttonEast = Control(new ButtonControl("buttonEast"));
            buttonWest = Control(new ButtonControl("buttonWest"));
            buttonNorth = Control(new ButtonControl("buttonNorth"));
            leftShoulder = Control(new ButtonControl("leftShoulder"));
            rightShoulder = Control(new ButtonControl("rightShoulder"));
            leftTrigger = Control(new ButtonControl("leftTrigger"));
            rightTrigger = Control(new ButtonControl("rightTrigger"));
            startButton = Control(new ButtonControl("start"));
            selectButton = Control(new ButtonControl("select"));
            leftStickButton = Control(new ButtonControl("leftStickPress"));
            rightStickButton = Control(new ButtonControl("rightStickPress"));
            leftStick = Control(new StickControl("leftStick"));
            rightStick = Control(new StickControl("rightStick"));
            dpad = Control(new DpadControl("dpad"));
        }

        /// <summary>The pad last added or made current; null when there is none.</summary>
        public static Gamepad current { get; private set; }

        public static IReadOnlyList<Gamepad> all => s_all;

        public ButtonControl buttonSouth { get; }

        public ButtonControl buttonEast { get; }

        public ButtonControl buttonWest { get; }

        public ButtonControl buttonNorth { get; }

        public ButtonControl aButton => buttonSouth;

        public ButtonControl bButton => buttonEast;

        public ButtonControl xButton => buttonWest;

        public ButtonControl yButton => buttonNorth;

        public ButtonControl leftShoulder { get; }

        public ButtonControl rightShoulder { get; }

        public ButtonControl leftTrigger { get; }

        public ButtonControl rightTrigger { get; }

        public ButtonControl startButton { get; }

        public ButtonControl selectButton { get; }

        public ButtonControl leftStickButton { get; }

        public ButtonControl rightStickButton { get; }

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }

        public DpadControl dpad { get; }

        public override void MakeCurrent()
        {
            current = this;
        }

        internal void Added()
        {
            if (!s_all.Contains(this)) s_all.Add(this);
        }

        internal override void OnRemoved()
        {
            s_all.Remove(this);
            // When the current pad leaves, the last pad still in all becomes current here, or null
            // if none is left, whereas Unity's Input System sets current to null.
            if (current == this) current = s_all.Count > 0 ? s_all[s_all.Count - 1] : null;
        }

        internal override void ApplyState(object state, int frame)
        {
            if (!(state is GamepadState pad)) return;
            buttonSouth.Write(pad.IsDown(GamepadButton.South), frame);
            buttonEast.Write(pad.IsDown(GamepadButton.East), frame);
            buttonWest.Write(pad.IsDown(GamepadButton.West), frame);
            buttonNorth.Write(pad.IsDown(GamepadButton.North), frame);
            leftShoulder.Write(pad.IsDown(GamepadButton.LeftShoulder), frame);
            rightShoulder.Write(pad.IsDown(GamepadButton.RightShoulder), frame);
            leftTrigger.Write(System.Math.Max(pad.leftTrigger, pad.IsDown(GamepadButton.LeftTrigger) ? 1f : 0f), frame);
            rightTrigger.Write(System.Math.Max(pad.rightTrigger, pad.IsDown(GamepadButton.RightTrigger) ? 1f : 0f), frame);
            startButton.Write(pad.IsDown(GamepadButton.Start), frame);
            selectButton.Write(pad.IsDown(GamepadButton.Select), frame);
            leftStickButton.Write(pad.IsDown(GamepadButton.LeftStick), frame);
            rightStickButton.Write(pad.IsDown(GamepadButton.RightStick), frame);
            leftStick.Write(pad.leftStick, frame);
            rightStick.Write(pad.rightStick, frame);
            dpad.Write(pad.IsDown(GamepadButton.DpadUp), pad.IsDown(GamepadButton.DpadDown),
                pad.IsDown(GamepadButton.DpadLeft), pad.IsDown(GamepadButton.DpadRight), frame);
            // A pad that is used becomes the current one.
            MakeCurrent();
        }
    }
}
