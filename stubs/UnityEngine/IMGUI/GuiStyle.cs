// Unity stand-in: IMGUI styles and skins (GUIStyle, GUIStyleState, RectOffset, GUISkin); text is measured with a fixed character width.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's LowerLeft (6) and LowerCenter (7), so only these seven anchors exist here;
    /// FontStyle likewise has no BoldAndItalic, and ImagePosition has only ImageLeft.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerRight = 8 }
    public enum FontStyle { Normal, Bold, Italic }
    public enum ImagePosition { ImageLeft }
    public enum TextClipping { Overflow, Clip }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        internal int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState() { }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    [Serializable]
    public sealed class GUIStyle
    {
        // Text is measured as if every character were CharWidth × fontSize wide and every line LineFactor × fontSize high.
        internal const float CharWidth = 0.55f, LineFactor = 1.3f;
        internal const int DefaultFontSize = 13;

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        internal bool stretchHeight { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        internal int EffectiveSize => fontSize > 0 ? fontSize : DefaultFontSize;
        public float lineHeight => EffectiveSize * LineFactor;
        float Char => EffectiveSize * CharWidth;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            float w = longest * Char, h = lines.Length * lineHeight;
            w += padding.horizontal; h += padding.vertical;
            if (fixedWidth != 0f) w = fixedWidth;
            if (fixedHeight != 0f) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0f) return fixedHeight;
            return WrappedLines(content, width - padding.horizontal) * lineHeight + padding.vertical;
        }

        // The narrowest width (longest word when wrapping) and the width of the unwrapped text.
        internal void CalcMinMaxWidth(GUIContent content, out float min, out float max)
        {
            max = CalcSize(content).x;
            min = max;
            if (!wordWrap || fixedWidth != 0f) return;
            int word = 0;
            foreach (var line in Lines(content)) foreach (var part in line.Split(' ')) word = Math.Max(word, part.Length);
            min = word * Char + padding.horizontal;
        }

        /// <summary>
        /// Draws nothing and ignores all five arguments, whereas Unity paints the style's
        /// background for the given state.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // Nothing is rendered: on a Repaint event the content, this style and the rectangle
            // are handed to GuiState.Record as a label, and the hover, active, on and focus flags
            // are ignored, so the state Unity would choose a look from is lost.
            if (Event.current != null && Event.current.type == EventType.Repaint)
                GuiState.Record("label", content, this, position, null, false);
        }

        internal string Visible(string text) => richText ? StripTags(text ?? "") : text ?? "";

        string[] Lines(GUIContent content) => Visible(content?.text).Split('\n');

        int WrappedLines(GUIContent content, float width)
        {
            string[] lines = Lines(content);
            if (!wordWrap) return lines.Length;
            int perLine = Math.Max(1, (int)Math.Floor(width / Char + 0.001f)), count = 0;
            foreach (var line in lines)
            {
                int used = 0;
                count++;
                foreach (var word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (used > 0 && need > perLine) { count++; used = word.Length; }
                    else used = need;
                    while (used > perLine) { count++; used -= perLine; }
                }
            }
            return count;
        }

        static readonly string[] Tags = { "b", "i", "size", "color", "material", "quad" };

        internal static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i);
                    if (end > i)
                    {
                        string tag = text.Substring(i + 1, end - i - 1).TrimStart('/');
                        int cut = tag.IndexOfAny(new[] { '=', ' ' });
                        if (Array.IndexOf(Tags, (cut < 0 ? tag : tag.Substring(0, cut)).ToLowerInvariant()) >= 0) { i = end; continue; }
                    }
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }
    }

    [Serializable]
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle horizontalScrollbarLeftButton { get; set; }
        public GUIStyle horizontalScrollbarRightButton { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        internal GUISkin() { }

        // The built-in look: sizes and spacing close to Unity's default runtime skin.
        internal static GUISkin CreateDefault()
        {
            var skin = new GUISkin();
            // Every state gets only a text colour, with no background texture and no font, whereas
            // Unity's built-in skin draws boxes, buttons, fields, sliders and scrollbars from
            // textures.
            GUIStyle Make(int l, int r, int t, int b, TextAnchor anchor, bool wrap) => new GUIStyle
            {
                padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 2, 2), alignment = anchor, wordWrap = wrap,
                normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) },
                hover = new GUIStyleState { textColor = Color.white }, active = new GUIStyleState { textColor = Color.white },
                focused = new GUIStyleState { textColor = Color.white }, onNormal = new GUIStyleState { textColor = Color.white },
                onHover = new GUIStyleState { textColor = Color.white }, onActive = new GUIStyleState { textColor = Color.white },
                onFocused = new GUIStyleState { textColor = Color.white }
            };
            skin.label = Make(2, 2, 1, 2, TextAnchor.UpperLeft, true);
            skin.box = Make(4, 4, 4, 4, TextAnchor.UpperCenter, true);
            skin.button = Make(6, 6, 3, 3, TextAnchor.MiddleCenter, false);
            skin.toggle = Make(15, 0, 3, 0, TextAnchor.UpperLeft, false);
            skin.textField = Make(3, 3, 3, 3, TextAnchor.UpperLeft, false);
            skin.textField.clipping = TextClipping.Clip;
            skin.textArea = new GUIStyle(skin.textField) { wordWrap = true };
            skin.horizontalSlider = new GUIStyle { fixedHeight = 12, margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(-1, -1, 0, 0) };
            skin.horizontalSliderThumb = new GUIStyle { fixedWidth = 10, fixedHeight = 12, stretchWidth = false };
            skin.horizontalScrollbar = new GUIStyle { fixedHeight = 15, margin = new RectOffset(4, 4, 1, 4) };
            skin.horizontalScrollbarThumb = new GUIStyle { fixedHeight = 13 };
            skin.horizontalScrollbarLeftButton = new GUIStyle();
            skin.horizontalScrollbarRightButton = new GUIStyle();
            skin.verticalScrollbar = new GUIStyle { fixedWidth = 15, stretchWidth = false, margin = new RectOffset(1, 4, 4, 4) };
            skin.verticalScrollbarThumb = new GUIStyle { fixedWidth = 13, stretchWidth = false };
            skin.verticalScrollbarUpButton = new GUIStyle { stretchWidth = false };
            skin.verticalScrollbarDownButton = new GUIStyle { stretchWidth = false };
            return skin;
        }
    }
}
