// Stand-in for UnityEngine.InputSystem.InputControl<TValue>: a control with a value of its own kind.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue> : InputControl
    {
        private TValue m_Value;

        protected InputControl(string name) : base(name) { }

        /// <summary>The value once the events queued in earlier frames are in.</summary>
        public TValue ReadValue()
        {
            InputSystem.ProcessQueued();
            return m_Value;
        }

        /// <summary>Sets the value as of the given frame.</summary>
        internal virtual void Write(TValue value, int frame)
        {
            m_Value = value;
        }

        internal TValue Current => m_Value;
    }
}
