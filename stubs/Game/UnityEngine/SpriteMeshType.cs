// Stand-in for UnityEngine.SpriteMeshType: a sprite's mesh kind.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }
}
