// Stand-in for UnityEngine.Texture: a blank image of a size; nothing is drawn.
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public bool isReadable { get; internal set; } = true;
        public int mipmapCount { get; internal set; } = 1;
        public bool isDataSRGB { get; internal set; } = true;
        public Vector2 texelSize => new Vector2(width == 0 ? 0f : 1f / width, height == 0 ? 0f : 1f / height);

        /// <summary>The pixel at (x, y) for copies between textures; blank (clear) in a plain texture.</summary>
        internal virtual Color PixelAt(int x, int y) => Color.clear;
    }
}
