// Stand-in for UnityEngine.AnimatorCullingMode: when an animator stops animating off screen.
namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }
}
