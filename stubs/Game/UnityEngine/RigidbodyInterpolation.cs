// Stand-in for UnityEngine.RigidbodyInterpolation: an engine enum.
namespace UnityEngine
{
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }
}
