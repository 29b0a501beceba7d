// Stand-in for UnityEngine.InputSystem.InputDevice: a keyboard, mouse or pad known to the input system.
namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        private static int s_nextId = 1;

        protected InputDevice(string name) : base(name)
        {
            device = this;
            deviceId = s_nextId++;
        }

        public int deviceId { get; }

        /// <summary>Whether the device is in the input system, from AddDevice until RemoveDevice.</summary>
        public bool added { get; internal set; }

        public bool enabled => added;

        public virtual void MakeCurrent() { }

        /// <summary>Takes a whole state the device's type knows, as of the given frame.</summary>
        internal virtual void ApplyState(object state, int frame) { }

        /// <summary>Called when the device leaves the input system.</summary>
        internal virtual void OnRemoved() { }

        /// <summary>Makes a control of this device.</summary>
        protected T Control<T>(T control) where T : InputControl
        {
            control.device = this;
            return control;
        }
    }
}
