// Stand-in for UnityEngine.SendMessageOptions: an engine enum.
namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }
}
