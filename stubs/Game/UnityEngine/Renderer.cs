// Stand-in for UnityEngine.Renderer: draws nothing; keeps its materials, flags and a bounds around its transform.
namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = value == null ? new Material[0] : new[] { value };
        }

        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
