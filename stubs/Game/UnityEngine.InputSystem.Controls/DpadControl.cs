// Stand-in for UnityEngine.InputSystem.Controls.DpadControl: the pad's four-way cross, four buttons read together as a direction.
namespace UnityEngine.InputSystem.Controls
{
    public class DpadControl : Vector2Control
    {
        public DpadControl(string name) : base(name)
        {
            up = new ButtonControl("up");
            down = new ButtonControl("down");
            left = new ButtonControl("left");
            right = new ButtonControl("right");
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        /// <summary>Sets the four buttons, and the direction they make.</summary>
        internal void Write(bool isUp, bool isDown, bool isLeft, bool isRight, int frame)
        {
            up.Write(isUp, frame);
            down.Write(isDown, frame);
            left.Write(isLeft, frame);
            right.Write(isRight, frame);
            Write(new Vector2((isRight ? 1f : 0f) - (isLeft ? 1f : 0f), (isUp ? 1f : 0f) - (isDown ? 1f : 0f)), frame);
        }
    }
}
