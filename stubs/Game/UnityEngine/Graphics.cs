// Stand-in for UnityEngine.Graphics: drawing does nothing; Blit copies pixels between textures.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }

        /// <summary>
        /// A null dest is skipped here, where Unity blits to the screen; both overloads copy pixels
        /// and ignore any material.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null) dest.CopyFrom(source);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (dest != null) dest.CopyFrom(source);
        }
    }
}
