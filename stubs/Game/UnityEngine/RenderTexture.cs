// Stand-in for UnityEngine.RenderTexture: nothing renders into it; it holds what Blit copies.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds a width×height colour array that only CopyFrom fills, sampling the nearest scaled
    /// source pixel. GetTemporary always makes a new texture, and ReleaseTemporary and Release do
    /// nothing, where Unity pools textures and frees GPU memory.
    /// </summary>
    public class RenderTexture : Texture
    {
        private Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
        {
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format, readWrite);

        public static void ReleaseTemporary(RenderTexture temp) { }

        public bool Create() => true;

        public void Release() { }

        internal void CopyFrom(Texture source)
        {
            if (source == null) return;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var sx = source.width == 0 ? 0 : x * source.width / Math.Max(1, width);
                    var sy = source.height == 0 ? 0 : y * source.height / Math.Max(1, height);
                    pixels[y * width + x] = source.PixelAt(sx, sy);
                }
        }

        internal override Color PixelAt(int x, int y)
        {
            if (width == 0 || height == 0) return Color.clear;
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }
    }
}
