// Stand-in for UnityEngine.WaitForFixedUpdate: a coroutine waits for the next fixed step.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
