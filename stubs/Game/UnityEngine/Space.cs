// Stand-in for UnityEngine.Space: an engine enum.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }
}
