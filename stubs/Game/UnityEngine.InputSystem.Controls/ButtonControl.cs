// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl: a button, down from half way, that knows the frame it went down or up.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private int m_DownFrame = -1;

        private int m_UpFrame = -1;

        public ButtonControl(string name) : base(name) { }

        /// <summary>
        /// Fixed at 0.5 here; Unity's default is -1, meaning the input settings' default press
        /// point.
        /// </summary>
        public float pressPoint { get; set; } = 0.5f;

        public bool isPressed => IsDown(ReadValue());

        public bool wasPressedThisFrame
        {
            get
            {
                InputSystem.ProcessQueued();
                return m_DownFrame == Time.frameCount;
            }
        }

        public bool wasReleasedThisFrame
        {
            get
            {
                InputSystem.ProcessQueued();
                return m_UpFrame == Time.frameCount;
            }
        }

        private bool IsDown(float value) => value >= pressPoint;

        internal override void Write(float value, int frame)
        {
            bool was = IsDown(Current);
            base.Write(value, frame);
            bool now = IsDown(value);
            if (now && !was) m_DownFrame = frame;
            else if (was && !now) m_UpFrame = frame;
        }

        internal void Write(bool down, int frame) => Write(down ? 1f : 0f, frame);
    }
}
