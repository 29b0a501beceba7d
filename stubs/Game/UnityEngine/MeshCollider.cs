// Stand-in for UnityEngine.MeshCollider: answered as the box around its mesh's bounds (a unit box without a mesh).
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override bool AsBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            var b = sharedMesh != null ? sharedMesh.bounds : default;
            if (b.size.sqrMagnitude > 0f)
            {
                boxCenter = b.center;
                boxSize = b.size;
            }
            else
            {
                boxCenter = Vector3.zero;
                boxSize = Vector3.one;
            }
            return true;
        }
    }
}
