// Stand-in for UnityEngine.TextClipping: whether text is clipped.
namespace UnityEngine
{
    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }
}
