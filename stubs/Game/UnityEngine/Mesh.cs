// Stand-in for UnityEngine.Mesh: a blank placeholder mesh keeping what is set on it.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Mesh() { name = ""; }

        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int[] triangles { get; set; } = new int[0];

        public Bounds bounds { get; set; }
    }
}
