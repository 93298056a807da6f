// Unity stand-in: fonts, glyph metrics and TextMesh. Every font measures as one fixed-pitch face; nothing is rasterised.
using System;

namespace UnityEngine
{
    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    public sealed class Font : Object
    {
        // Glyphs sit in a 16x16 grid of the atlas by character code.
        const int Cells = 16;
        const int DefaultSize = 16;
        Material m_Material;

        public static event Action<Font> textureRebuilt;

        internal Font() { }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };

        // The atlas: a blank white texture on the font's own material.
        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Font Material", mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) };
                return m_Material;
            }
        }

        // Every glyph is present already, so the atlas never rebuilds and textureRebuilt never fires.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        // Fixed pitch: advance 0.6 em, ascent 0.75 em, descent 0.2 em, in pixels of the asked size.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = DefaultSize;
            int advance = (int)Math.Round(size * 0.6f), top = (int)Math.Round(size * 0.75f), bottom = -(int)Math.Round(size * 0.2f);
            float u = (ch % Cells) / (float)Cells, v = (ch / Cells % Cells) / (float)Cells, step = 1f / Cells;
            info = new CharacterInfo
            {
                advance = advance, minX = 0, maxX = ch == ' ' ? 0 : advance, minY = bottom, maxY = top,
                uvBottomLeft = new Vector2(u, v), uvBottomRight = new Vector2(u + step, v),
                uvTopLeft = new Vector2(u, v + step), uvTopRight = new Vector2(u + step, v + step),
            };
            return true;
        }

    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        internal TextMesh() { }

        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public float characterSize { get; set; } = 1f;

        // The text's box from the upper-left anchor: one font pixel is characterSize / 10 units,
        // at the stand-in font's 16 px size and metrics.
        internal Bounds LocalBounds
        {
            get
            {
                string[] lines = (text ?? "").Split('\n');
                int longest = 0;
                foreach (string line in lines) longest = Math.Max(longest, line.Length);
                float pixel = characterSize / 10f, width = longest * (float)Math.Round(16 * 0.6f) * pixel, height = lines.Length * 16 * pixel;
                return new Bounds(new Vector3(width * 0.5f, -height * 0.5f, 0f), new Vector3(width, height, 0f));
            }
        }
    }
}
