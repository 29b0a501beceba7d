// Stand-in for UnityEngine.LODGroup: keeps its levels of detail; nothing is drawn.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public int lodCount => lods.Length;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] scriptLODs) => lods = scriptLODs == null ? new LOD[0] : (LOD[])scriptLODs.Clone();

        /// <summary>
        /// This does nothing here, while Unity recomputes size and localReferencePoint from the
        /// renderers.
        /// </summary>
        public void RecalculateBounds() { }

        public void ForceLOD(int index) { }
    }
}
