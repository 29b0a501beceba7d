// Stand-in for UnityEngine.AI.NavMeshQueryFilter: which agent type and areas a walking-map query is for.
namespace UnityEngine.AI
{
    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }

        public int areaMask { get; set; }
    }
}
