// Stand-in for UnityEngine.EventSystems.RaycastResult: one UI object found under a screen point.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public float distance;

        public int index;

        public int depth;

        public Vector2 screenPosition;

        public Vector3 worldPosition;

        public bool isValid => gameObject != null;

        public void Clear() => this = default(RaycastResult);

        public override string ToString() => gameObject != null ? gameObject.name : "";
    }
}
