// Stand-in for UnityEngine.FilterMode: a texture's filtering.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }
}
