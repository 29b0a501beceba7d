// Stand-in for UnityEngine.InputSystem.InputControl: one button, axis or stick of an input device.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name)
        {
            this.name = name;
        }

        public string name { get; internal set; }

        public InputDevice device { get; internal set; }

        public string path => device != null && device != this ? "/" + device.name + "/" + name : "/" + name;

        public override string ToString() => path;
    }
}
