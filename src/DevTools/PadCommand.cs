/*
 * Adds a virtual gamepad to Unity's Input System, queues button, stick and mouse state events to
 * it from the console, and reports what the game then counts as in use and what the UI has
 * selected. Run reads the first argument and dispatches to each action. The pad lives in one
 * static field that Run, Off and the press coroutine all read. A press is a coroutine on the
 * plugin instance: it queues the button down, holds it for some frames, then queues a neutral
 * state and reports the selection before and after.
 */
using System.Collections;
using Jotunn.Entities;
using UnityEngine.EventSystems;
using UI = UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_pad on' adds a virtual gamepad, the game sees it and turns to it, so a test
    /// can walk the skill page with a controller however a machine runs the game:
    /// 'vc_pad press down|up|left|right|a|b|lb|rb' presses one of its buttons,
    /// 'vc_pad off' takes the pad away, putting the mouse back into use, 'vc_pad mouse'
    /// moves the game's mouse so it is in use, 'vc_pad' prints the pad and whether the
    /// game counts a controller in use. Test worlds only.
    /// </summary>
    internal sealed class PadCommand : ConsoleCommand
    {
        public override string Name => "vc_pad";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_pad on' adds a virtual controller; " +
            "'vc_pad press down|up|left|right|a|b|lb|rb|stickdown|stickup|stickleft|stickright' " +
            "presses one of its buttons (down, then up a few frames later); 'vc_pad off' takes it away; " +
            "'vc_pad mouse' moves the game's mouse a little (the mouse back in use); " +
            "'vc_pad keys' logs the game's words for its keys now; 'vc_pad' logs the pad, whether the game " +
            "counts a controller in use and what is selected";

        public override bool IsCheat => true;

        private const string PadName = "VCTestPad";
        /// <summary>
        /// Number of frames the button state stays down before the release is queued, so the game's
        /// per-frame input polling sees it as held.
        /// </summary>
        private const int HeldFrames = 3;

        /// <summary>
        /// The one pad shared by every call and coroutine. Null, or a device whose added flag is
        /// false, both mean there is no pad, so every use checks both.
        /// </summary>
        private static Gamepad s_pad;

        public override void Run(string[] args)
        {
            // A null or empty argument list becomes the empty action, which falls through to the
            // default case and only prints the state. Lowercasing makes "ON" and "on" the same.
            string action = args == null || args.Length == 0 ? "" : args[0].ToLowerInvariant();
            // "off" is exempt from the test-world check, so a pad can still be taken away
            // anywhere.
            if (action != "off" && DevHelpers.RefuseOutsideTestWorld(Name))
            {
                return;
            }
            switch (action)
            {
                case "on":
                    // A second "on" keeps the existing pad rather than adding another, unless that
                    // pad was removed from the Input System.
                    if (s_pad == null || !s_pad.added)
                    {
                        s_pad = InputSystem.AddDevice<Gamepad>(PadName);
                    }
                    BuildCommand.Print("vc_pad: on, " + State());
                    break;
                case "off":
                    Off();
                    BuildCommand.Print("vc_pad: off, " + State());
                    break;
                case "mouse":
                    Mouse mouse = Mouse.current;
                    if (mouse == null)
                    {
                        BuildCommand.Print("vc_pad: no mouse");
                        break;
                    }
                    // Stationary mouse events do not turn the game to it, so move
                    // forty pixels. Two frames later the state is reported.
                    UnityEngine.Vector2 point = mouse.position.ReadValue() + new UnityEngine.Vector2(40f, 0f);
                    // The delta is queued alongside the new position so the event carries movement
                    // and not only a position. With the mouse at (100, 200), the queued position
                    // is (140, 200).
                    InputSystem.QueueStateEvent(mouse, new MouseState
                    {
                        position = point,
                        delta = new UnityEngine.Vector2(40f, 0f)
                    });
                    // Runs as a coroutine so the report comes after the queued event has been
                    // processed and the game has updated.
                    Plugin.Instance.StartCoroutine(AfterFrames("mouse moved"));
                    break;
                case "keys":
                    // The words of the player's own keys, so a test presses the
                    // right key whatever a machine has them on.
                    BuildCommand.Print("vc_pad: the game's words for its keys: " +
                        Localization.instance.Localize("use '$KEY_Use', alt '$KEY_AltPlace', tab left '$KEY_JoyTabLeft', " +
                        "tab right '$KEY_JoyTabRight'"));
                    break;
                case "press":
                    // args is non-null here, since the action came from args[0]; a missing second
                    // argument becomes the empty name, which Pressed rejects.
                    string button = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    if (s_pad == null || !s_pad.added)
                    {
                        BuildCommand.Print("vc_pad: no pad ('vc_pad on' first)");
                        break;
                    }
                    if (!Pressed(button, out GamepadState down))
                    {
                        BuildCommand.Print("vc_pad: no button '" + button + "'");
                        break;
                    }
                    // The press runs over several frames, so Run returns at once and the result is
                    // printed later.
                    Plugin.Instance.StartCoroutine(Press(button, down));
                    break;
                default:
                    BuildCommand.Print("vc_pad: " + State());
                    break;
            }
        }

        /// <summary>Takes the pad away, if it is there, then nudges the mouse.</summary>
        internal static void Off()
        {
            // With no pad, Off does nothing at all, including no mouse nudge.
            if (s_pad == null)
            {
                return;
            }
            if (s_pad.added)
            {
                InputSystem.RemoveDevice(s_pad);
            }
            s_pad = null;
            // The game only takes the mouse back as in use when it moves or presses,
            // so one small mouse move puts that right.
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // A one-pixel move to the right, small enough not to shift what the pointer is
                // over.
                InputSystem.QueueStateEvent(mouse, new MouseState
                {
                    position = mouse.position.ReadValue() + new UnityEngine.Vector2(1f, 0f),
                    delta = new UnityEngine.Vector2(1f, 0f)
                });
            }
        }

        /// <summary>
        /// Builds the pressed state from a neutral GamepadState, with all buttons up and sticks
        /// centred, by setting one button bit or a full stick deflection. Unknown names, including
        /// the empty one, return false.
        /// </summary>
        private static bool Pressed(string button, out GamepadState state)
        {
            state = new GamepadState();
            switch (button)
            {
                case "down": state = state.WithButton(GamepadButton.DpadDown, true); return true;
                case "up": state = state.WithButton(GamepadButton.DpadUp, true); return true;
                case "left": state = state.WithButton(GamepadButton.DpadLeft, true); return true;
                case "right": state = state.WithButton(GamepadButton.DpadRight, true); return true;
                case "a": state = state.WithButton(GamepadButton.A, true); return true;
                case "b": state = state.WithButton(GamepadButton.B, true); return true;
                case "lb": state = state.WithButton(GamepadButton.LeftShoulder, true); return true;
                case "rb": state = state.WithButton(GamepadButton.RightShoulder, true); return true;
                case "stickdown":
                    state.leftStick = new UnityEngine.Vector2(0f, -1f);
                    return true;
                case "stickup":
                    state.leftStick = new UnityEngine.Vector2(0f, 1f);
                    return true;
                case "stickleft":
                    state.leftStick = new UnityEngine.Vector2(-1f, 0f);
                    return true;
                case "stickright":
                    state.leftStick = new UnityEngine.Vector2(1f, 0f);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Waits two frames so the queued event is processed and the game has read it before the
        /// report.
        /// </summary>
        private static IEnumerator AfterFrames(string what)
        {
            yield return null;
            yield return null;
            BuildCommand.Print("vc_pad: " + what + "; " + State());
        }

        private static IEnumerator Press(string button, GamepadState down)
        {
            // What the selection was before the press.
            string before = Selected();
            InputSystem.QueueStateEvent(s_pad, down);
            // Held a few frames, so the game reads the button down.
            for (int i = 0; i < HeldFrames; i++)
            {
                yield return null;
            }
            // The pad may have been taken away by "vc_pad off" during the hold; the release is
            // then skipped and nothing is reported.
            if (s_pad == null || !s_pad.added)
            {
                yield break;
            }
            // A fresh GamepadState releases every button and centres the stick, which undoes
            // either kind of press.
            InputSystem.QueueStateEvent(s_pad, new GamepadState());
            yield return null;
            yield return null;
            BuildCommand.Print("vc_pad: pressed " + button + "; selected before '" + before +
                "', now '" + Selected() + "'; " + State());
        }

        private static string State()
        {
            Gamepad current = Gamepad.current;
            // Gamepad.current can be a real controller or this pad; this pad shows by its name.
            return "pad " + (s_pad != null && s_pad.added ? "on" : "off") +
                ", current controller " + (current == null ? "none" : current.name) + ", " +
                // The game reports whether only a controller is in use and whether the
                // mouse is in use, so a test for a controller reads both.
                string.Format("the game counts only a controller {0}, mouse {1}, selected '{2}'",
                    ZInput.IsExclusiveGamepadActive(), ZInput.IsMouseActive(), Selected());
        }

        /// <summary>What the game's event system has selected, by its text where it has
        /// one, so a test sees which piece the buttons follow or which menu entry is
        /// current.</summary>
        internal static string Selected()
        {
            UnityEngine.GameObject selection = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            if (selection == null)
            {
                return "nothing";
            }
            // GetComponentInChildren also checks the selected object itself, so a text directly on
            // it counts. A selection named "Entry" with text "Bows" reads "Entry [Bows]"; with no
            // text or an empty text it reads just "Entry".
            UI.Text text = selection.GetComponentInChildren<UI.Text>();
            return text != null && !string.IsNullOrEmpty(text.text)
                ? selection.name + " [" + text.text + "]"
                : selection.name;
        }
    }
}
