// Stand-in for UnityEngine.BoxCollider: a box (center, size) in its transform's space; a new center or size is a change
// to the physics world, as a moved collider is.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get => at; set { if (at == value) return; at = value; Physics.Changed(); } }

        public Vector3 size { get => extent; set { if (extent == value) return; extent = value; Physics.Changed(); } }

        private Vector3 at;
        private Vector3 extent = Vector3.one;

        internal override bool AsBox(out Vector3 boxCenter, out Vector3 boxSize)
        {
            boxCenter = center;
            boxSize = size;
            return true;
        }
    }
}
