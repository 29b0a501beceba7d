// Stand-in for UnityEngine.FindObjectsSortMode: an engine enum.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }
}
