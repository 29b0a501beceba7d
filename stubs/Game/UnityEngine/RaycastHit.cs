// Stand-in for UnityEngine.RaycastHit: what a ray or sweep touched, where, and at which distance.
namespace UnityEngine
{
    /// <summary>
    /// Holds the collider, point, normal and distance; the triangle and texture members return
    /// fixed zeros or -1, where Unity fills them in for mesh-collider hits.
    /// </summary>
    public struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }

        public Transform transform => m_Collider != null ? m_Collider.transform : null;

        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;

        public Vector3 barycentricCoordinate => Vector3.zero;

        public int triangleIndex => -1;

        public Vector2 textureCoord => Vector2.zero;
    }
}
