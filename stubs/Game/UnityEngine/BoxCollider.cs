// Stand-in for UnityEngine.BoxCollider: a box (center, size) in its transform's space.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool AsBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = center;
            boxSize = size;
            return true;
        }
    }
}
