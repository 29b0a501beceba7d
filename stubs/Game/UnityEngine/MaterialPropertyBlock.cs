// Stand-in for UnityEngine.MaterialPropertyBlock: per-draw material values; drawing does nothing, so it holds none.
namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
    }
}
