// Stand-in for UnityEngine.AI.NavMeshObstacle: a box or capsule that may cut a hole in the walking map; the map stays open.
namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;
    }
}
