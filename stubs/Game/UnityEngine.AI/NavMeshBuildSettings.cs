// Stand-in for UnityEngine.AI.NavMeshBuildSettings: the settings a walking map is built with for an agent type.
namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }

        public float agentRadius { get; set; }

        public float agentHeight { get; set; }

        public float agentSlope { get; set; }

        public float agentClimb { get; set; }
    }
}
