// Stand-in for UnityEngine.InputSystem.Controls.StickControl: a thumbstick; its value is the deflection, each axis -1..1.
namespace UnityEngine.InputSystem.Controls
{
    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name) { }

        internal override void Write(Vector2 value, int frame)
        {
            base.Write(new Vector2(Mathf.Clamp(value.x, -1f, 1f), Mathf.Clamp(value.y, -1f, 1f)), frame);
        }
    }
}
