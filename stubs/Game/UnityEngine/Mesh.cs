// Stand-in for UnityEngine.Mesh: a blank placeholder mesh keeping the vertices, triangles and uvs set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }

        internal override Object CloneAsset()
        {
            var copy = new Mesh { verts = verts, normals = normals, uv = uv, colors = colors, colors32 = colors32, bounds = bounds };
            copy.submeshes.Clear();
            copy.submeshes.AddRange(submeshes);
            return copy;
        }

        public bool isReadable => true;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int vertexCount => verts.Length;

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];

        public int[] triangles
        {
            get => GetTriangles(0);
            set => SetTriangles(value, 0);
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                while (submeshes.Count > Math.Max(1, value)) submeshes.RemoveAt(submeshes.Count - 1);
            }
        }

        public Bounds bounds { get; set; }

        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < submeshes.Count ? (int[])submeshes[submesh].Clone() : new int[0];

        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public uint GetIndexCount(int submesh) => submesh >= 0 && submesh < submeshes.Count ? (uint)submeshes[submesh].Length : 0u;

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= submeshes.Count) subMeshCount = submesh + 1;
            submeshes[submesh] = triangles == null ? new int[0] : (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        /// <summary>
        /// Only channel 0 is stored, and uvs for every other channel are dropped. Unity fills the
        /// matching extra UV set instead.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs?.ToArray() ?? new Vector2[0];
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray() ?? new Vector3[0];

        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray() ?? new Color[0];

        public bool HasVertexAttribute(UnityEngine.Rendering.VertexAttribute attr)
        {
            switch (attr)
            {
                case UnityEngine.Rendering.VertexAttribute.Position: return verts.Length > 0;
                case UnityEngine.Rendering.VertexAttribute.Normal: return normals.Length > 0;
                case UnityEngine.Rendering.VertexAttribute.Color: return colors.Length > 0 || colors32.Length > 0;
                case UnityEngine.Rendering.VertexAttribute.TexCoord0: return uv.Length > 0;
                default: return false;
            }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Leaves every normal as a zero vector. Unity computes normals from the triangles and
        /// vertices.
        /// </summary>
        public void RecalculateNormals()
        {
            normals = new Vector3[verts.Length];
        }

        public void RecalculateTangents() { }

        public void Clear()
        {
            verts = new Vector3[0];
            submeshes.Clear();
            submeshes.Add(new int[0]);
            normals = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            bounds = default;
        }

        public void MarkDynamic() { }

        /// <summary>
        /// Does nothing, so the mesh stays readable and isReadable stays true even with
        /// markNoLongerReadable set. Unity then frees the CPU copy and isReadable turns false.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }
}
