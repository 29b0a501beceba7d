// Stand-in for UnityEngine.FindObjectsInactive: an engine enum.
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }
}
