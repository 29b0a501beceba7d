// Stand-in for UnityEngine.Renderer: draws nothing; keeps its materials (material/materials hand out the renderer's
// own copies, as the engine does), flags and a bounds around its transform.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Draws nothing. material and materials swap each shared entry for a copy made for this
    /// renderer and tracked in own, so a second read returns the same copy. bounds boxes the eight
    /// transformed corners of the mesh bounds.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private readonly HashSet<Material> own = new HashSet<Material>();

        public bool enabled { get; set; } = true;

        /// <summary>
        /// Here this only checks enabled and active, while Unity reports whether any camera renders
        /// it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The first material, copied for this renderer on first use.</summary>
        public Material material
        {
            get
            {
                if (shared.Length == 0) return null;
                shared[0] = Own(shared[0]);
                return shared[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>All materials, copied for this renderer on first use.</summary>
        public Material[] materials
        {
            get
            {
                for (var i = 0; i < shared.Length; i++) shared[i] = Own(shared[i]);
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Own(Material m)
        {
            if (m == null || own.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            own.Add(copy);
            return copy;
        }

        public virtual Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : (this as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                var e = local.extents;
                for (var i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }
}
