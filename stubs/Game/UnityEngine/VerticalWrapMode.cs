// Stand-in for UnityEngine.VerticalWrapMode: how text overflows down.
namespace UnityEngine
{
    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }
}
