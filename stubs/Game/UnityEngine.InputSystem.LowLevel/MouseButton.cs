// Stand-in for UnityEngine.InputSystem.LowLevel.MouseButton: a mouse button, by its bit in a MouseState.
namespace UnityEngine.InputSystem.LowLevel
{
    public enum MouseButton
    {
        Left = 0,
        Right = 1,
        Middle = 2,
        Forward = 3,
        Back = 4
    }
}
