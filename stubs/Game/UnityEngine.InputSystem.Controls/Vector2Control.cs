// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control: a two-axis control such as a mouse position.
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name) { }
    }
}
