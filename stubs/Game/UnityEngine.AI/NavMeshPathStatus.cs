// Stand-in for UnityEngine.AI.NavMeshPathStatus: whether a walking-map path reaches its goal.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }
}
