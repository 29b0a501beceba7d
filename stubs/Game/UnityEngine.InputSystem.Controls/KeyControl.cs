// Stand-in for UnityEngine.InputSystem.Controls.KeyControl: a key of the keyboard.
namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }
}
