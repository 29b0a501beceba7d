// Stand-in for UnityEngine.WaitForEndOfFrame: a coroutine waits for the end of the current frame.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
