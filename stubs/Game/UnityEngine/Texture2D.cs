// Stand-in for UnityEngine.Texture2D: an image held as real pixels in memory (blank unless set); PNG encoding is real.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        private int w;
        private int h;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            format = textureFormat;
            isDataSRGB = !linear;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
            pixels = new Color[w * h];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.8f, 0.8f, 0.8f, 1f);
        }

        public static Texture2D whiteTexture
        {
            // Builds a new texture on every get here, whereas Unity hands back one shared built-in
            // texture.
            get
            {
                var t = new Texture2D(4, 4);
                t.SetPixels(Fill(Color.white, 16));
                return t;
            }
        }

        public static Texture2D blackTexture
        {
            get
            {
                var t = new Texture2D(4, 4);
                t.SetPixels(Fill(Color.black, 16));
                return t;
            }
        }

        private static Color[] Fill(Color c, int n)
        {
            var a = new Color[n];
            for (var i = 0; i < n; i++) a[i] = c;
            return a;
        }

        public override int width { get => w; set { } }
        public override int height { get => h; set { } }

        public TextureFormat format { get; private set; }

        internal override Color PixelAt(int x, int y) => GetPixel(x, y);

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped here, whereas Unity clamps or repeats
            // them by the texture's wrap mode.
            if (w == 0 || h == 0) return Color.clear;
            x = Math.Clamp(x, 0, w - 1);
            y = Math.Clamp(y, 0, h - 1);
            return pixels[y * w + x];
        }

        /// <summary>
        /// Takes the single nearest pixel and clamps it, with no filtering; Unity blends the four
        /// neighbours bilinearly and wraps by wrap mode.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * w), (int)(v * h));

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>
        /// The mip level is ignored, so the full-size pixels come back; Unity returns the smaller
        /// image of that level.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++) result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (var i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            // A short or long array is copied as far as it fits here, whereas Unity rejects an
            // array whose length is not width times height.
            if (colors == null) return;
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) return;
            for (var i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing here, since pixels are read straight from memory; Unity needs Apply to
        /// upload changes to the GPU.
        /// </summary>
        public void Apply() { }

        public void Apply(bool updateMipmaps) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[w * h];
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        /// <summary>Reads the pixels of the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture the pixels come out clear here, whereas Unity then
            // reads from the screen.
            var from = RenderTexture.active;
            for (var j = 0; j < (int)source.height; j++)
                for (var i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, from != null ? from.PixelAt((int)source.x + i, (int)source.y + j) : Color.clear);
        }

        public byte[] GetRawTextureData()
        {
            // Always four bytes a pixel in RGBA order, with no mip levels, whatever the format;
            // Unity returns the data in the texture's own format.
            var data = new byte[pixels.Length * 4];
            for (var i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a;
            }
            return data;
        }

        /// <summary>A real PNG (RGBA, 8 bits a channel) of the pixels, top row first.</summary>
        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBE(header, 0, (uint)w);
            WriteBE(header, 4, (uint)h);
            header[8] = 8; header[9] = 6;
            WriteChunk(ms, "IHDR", header);
            var raw = new byte[h * (w * 4 + 1)];
            var k = 0;
            for (var y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (var x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b; raw[k++] = c.a;
                }
            }
            using (var z = new MemoryStream())
            {
                using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
                WriteChunk(ms, "IDAT", z.ToArray());
            }
            WriteChunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        /// <summary>
        /// Returns PNG bytes here; Unity encodes a real JPEG.
        /// </summary>
        public byte[] EncodeToJPG() => EncodeToPNG();

        public byte[] EncodeToJPG(int quality) => EncodeToPNG();

        /// <summary>Image files are not decoded here: the texture keeps its size and pixels.</summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;

        public bool LoadImage(byte[] data, bool markNonReadable) => LoadImage(data);

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len);
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes);
            s.Write(data);
            var crc = Crc(typeBytes, data);
            var c = new byte[4];
            WriteBE(c, 0, crc);
            s.Write(c);
        }

        private static uint Crc(byte[] a, byte[] b)
        {
            var crc = 0xFFFFFFFFu;
            void Add(byte[] bytes)
            {
                foreach (var x in bytes)
                {
                    crc ^= x;
                    for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            Add(a);
            Add(b);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
