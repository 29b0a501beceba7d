// Stand-in for UnityEngine.RenderTextureReadWrite: a render texture's colour space.
namespace UnityEngine
{
    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }
}
