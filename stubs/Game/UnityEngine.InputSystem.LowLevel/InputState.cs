// Stand-in for UnityEngine.InputSystem.LowLevel.InputState: changes a control's value at once, as of this frame.
namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        public static void Change<TValue>(InputControl<TValue> control, TValue state)
        {
            if (control == null) return;
            InputSystem.ProcessQueued();
            control.Write(state, Time.frameCount);
            control.device?.MakeCurrent();
        }
    }
}
