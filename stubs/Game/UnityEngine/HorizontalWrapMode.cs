// Stand-in for UnityEngine.HorizontalWrapMode: how text wraps across.
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }
}
