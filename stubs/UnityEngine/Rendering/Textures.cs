// Unity stand-in: textures (Texture, Texture2D, RenderTexture) as real pixel buffers, with PNG encoding.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }

    // Pixels run row by row from the bottom-left corner, as in Unity.
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        Color[] m_Pixels;
        internal bool bytePixels = true;

        // A blank texture (a Resources placeholder) is 4x4 white.
        internal Texture() : this(4, 4, Color.white) { }
        internal Texture(int width, int height, Color fill)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = fill;
        }

        // A Resources placeholder may name only m_Width and m_Height; its pixels are then white.
        internal Color[] pixels
        {
            get
            {
                if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height)
                {
                    m_Pixels = new Color[m_Width * m_Height];
                    for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Color.white;
                }
                return m_Pixels;
            }
        }

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Color Stored(Color c) => bytePixels ? (Color)(Color32)c : c;

        // Nearest texel at normalized coordinates, wrapped or clamped by wrapMode.
        internal Color Sample(float u, float v) => Texel((int)Math.Floor(u * m_Width), (int)Math.Floor(v * m_Height));
        internal Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Min(Math.Max(x, 0), m_Width - 1);
                y = Math.Min(Math.Max(y, 0), m_Height - 1);
            }
            else
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            return pixels[y * m_Width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        bool hasAlpha = true;

        internal Texture2D() { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: no mip levels are kept, so the mip arguments of
        /// ReadPixels and Apply have nothing to act on, and colours are stored as given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height, Color.clear)
        {
            hasAlpha = textureFormat != TextureFormat.RGB24;
            bytePixels = textureFormat != TextureFormat.RGBAHalf;
        }

        public static Texture2D whiteTexture => white != null ? white : white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }.Filled(Color.white);
        Texture2D Filled(Color c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c; return this; }

        new Color Stored(Color c)
        {
            if (!hasAlpha) c.a = 1f;
            return base.Stored(c);
        }

        public Color GetPixel(int x, int y) => Texel(x, y);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            pixels[y * m_Width + x] = Stored(color);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }

        // Pixels are kept on the CPU side only, so Apply has nothing to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from the active RenderTexture (the back buffer, black, when none is active).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    bool inside = from != null && sx >= 0 && sy >= 0 && sx < from.m_Width && sy < from.m_Height;
                    pixels[dy * m_Width + dx] = Stored(inside ? from.pixels[sy * from.m_Width + sx] : Color.black);
                }
        }

        public byte[] EncodeToPNG() => Png.Encode(m_Width, m_Height, pixels, hasAlpha);
    }

    public struct RenderTextureDescriptor
    {
        internal int depth;
        internal RenderTextureFormat format;
        public int width { get; set; }
        public int height { get; set; }
    }

    // A pixel buffer that starts cleared; cameras draw nothing into it.
    public class RenderTexture : Texture
    {
        static RenderTexture current;
        bool created;
        int depth;
        RenderTextureFormat format;

        internal RenderTexture() : base(4, 4, Color.clear) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height, Color.clear)
        {
            this.depth = depth;
            this.format = format;
        }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depth, desc.format) { }

        // Drawing into a texture, or making it active, creates it, as in Unity.
        public static RenderTexture active { get => current; set { current = value; value?.Create(); } }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = m_Width, height = m_Height, depth = depth, format = format };

        /// <summary>
        /// No GPU memory is allocated, so Create never fails here and always returns true; it only
        /// marks the texture as created.
        /// </summary>
        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release()
        {
            created = false;
            Clear(Color.clear);
        }

        internal void Clear(Color color) { for (int i = 0; i < pixels.Length; i++) pixels[i] = color; }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Every call makes a new texture. Unity instead reuses a pooled texture of matching
            // size when one has been released, so here two calls never return the same object.
            var texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            texture.Create();
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!Alive(temp)) return;
            temp.Release();
            // Releasing destroys the texture at once rather than returning it to a pool as Unity
            // does, so the reference is dead after this call.
            DestroyImmediate(temp);
        }
    }

    // PNG writer: 8-bit RGB or RGBA, one zlib stream (DeflateStream between a zlib header and an Adler-32).
    internal static class Png
    {
        static readonly uint[] crcTable = MakeCrcTable();

        internal static byte[] Encode(int width, int height, Color[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            int at = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[at++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[row * width + x];
                    raw[at++] = c.r; raw[at++] = c.g; raw[at++] = c.b;
                    if (alpha) raw[at++] = c.a;
                }
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                BigEndian(header, 0, (uint)width);
                BigEndian(header, 4, (uint)height);
                header[8] = 8;
                header[9] = (byte)(alpha ? 6 : 2);
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", Zlib(raw));
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static byte[] Zlib(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
                var adler = new byte[4];
                BigEndian(adler, 0, (b << 16) | a);
                output.Write(adler, 0, 4);
                return output.ToArray();
            }
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            png.Write(length, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes, 0, 4);
            png.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte t in typeBytes) crc = crcTable[(crc ^ t) & 0xFF] ^ (crc >> 8);
            foreach (byte d in data) crc = crcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
            var sum = new byte[4];
            BigEndian(sum, 0, crc ^ 0xFFFFFFFF);
            png.Write(sum, 0, 4);
        }

        static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
