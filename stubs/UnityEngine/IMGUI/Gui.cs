// Unity stand-in: immediate-mode GUI (GUI, GUIContent, ScaleMode). Each Repaint pass records what it draws.
using System;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        public string text { get; set; }
        public string tooltip { get; set; }

        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) : this(text, "") { }
        // The picture itself is not kept: nothing is drawn, and the game sizes its picture content explicitly.
        public GUIContent(Texture image, string tooltip) : this("", tooltip) { }

        internal static GUIContent Temp(string text) => new GUIContent(text);
    }

    /// <summary>
    /// Nothing is drawn here: on Repaint each control records its kind, content, style, rect and
    /// value through GuiState, where Unity renders it with the skin.
    /// </summary>
    public static class GUI
    {
        static GUISkin skinValue, defaultSkin;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; internal set; } = "";
        // A behaviour's depth orders its GUI for the next frames: lower depth is drawn on top and gets input first.
        public static int depth { get => GuiState.Owner.depth; set => GuiState.Owner.depth = value; }
        public static GUISkin skin { get => skinValue ?? (skinValue = DefaultSkin); set => skinValue = value; }

        internal static GUISkin DefaultSkin => defaultSkin ?? (defaultSkin = GUISkin.CreateDefault());

        // Each OnGUI call starts from the default state.
        internal static void ResetState()
        {
            enabled = true;
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            skinValue = null;
        }

        public static void Label(Rect position, string text) => Label(position, GUIContent.Temp(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Temp(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.Tooltip(position, content);
            GuiState.Record("label", content, style, position, null, false);
        }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Temp(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Temp(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiState.NextControlId();
            GuiState.Tooltip(position, content);
            GuiState.Record("box", content, style, position, null, false);
        }

        public static bool Button(Rect position, string text) => Button(position, GUIContent.Temp(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Temp(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GuiState.NextControlId();
            return Press(id, position, content, style, "button", null, false);
        }

        // A press is a mouse down inside the rect, then a mouse up inside it; the focused control also answers Return.
        internal static bool Press(int id, Rect position, GUIContent content, GUIStyle style, string kind, string value, bool selected)
        {
            Event e = GuiState.Current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && GuiState.HitTest(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return enabled && GuiState.HitTest(position);
                case EventType.KeyDown:
                    if (enabled && e.MainAction(id)) { e.Use(); return true; }
                    break;
                case EventType.Repaint:
                    GuiState.Tooltip(position, content);
                    GuiState.Record(kind, content, style, position, value, selected);
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Temp(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GuiState.NextControlId();
            return Press(id, position, content, style, "toggle", value ? "on" : "off", false) ? !value : value;
        }

        public static string TextField(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength, skin.textField, '\0');

        /// <summary>
        /// Editing is simpler than Unity's: typed characters are only appended at the end and
        /// Backspace removes the last one, with no caret, selection or arrow-key movement.
        /// </summary>
        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style, char mask)
        {
            int id = GuiState.NextControlId();
            text = text ?? "";
            Event e = GuiState.Current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && GuiState.HitTest(position)) { GUIUtility.keyboardControl = GUIUtility.hotControl = id; e.Use(); }
                    else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (e.typed != null) { text = e.typed; e.Use(); }
                    else if (e.character == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character != '\0' && !char.IsControl(e.character) && !e.control) { text += e.character; e.Use(); }
                    break;
                case EventType.Repaint:
                    string shown = mask == '\0' ? text : new string(mask, text.Length);
                    GuiState.Record("field", GUIContent.Temp(shown), style, position, shown, false);
                    break;
            }
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GuiState.NextControlId();
            Event e = GuiState.Current;
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            float ValueAt(float x)
            {
                float t = Mathf.Clamp01((x - position.x - thumbWidth / 2f) / Math.Max(1f, position.width - thumbWidth));
                return leftValue + (rightValue - leftValue) * t;
            }
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && GuiState.HitTest(position)) { GUIUtility.hotControl = id; value = ValueAt(e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { value = ValueAt(e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GuiState.Record("slider", GUIContent.none, slider, position,
                        value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), false);
                    break;
            }
            return value;
        }

        // Toolbars and selection grids: equal cells, each recorded as a button with its text.
        internal static int Cells(Rect position, int selected, string[] texts, int columns, GUIStyle style)
        {
            if (texts == null || texts.Length == 0) return selected;
            columns = Math.Max(1, Math.Min(columns, texts.Length));
            int rows = (texts.Length + columns - 1) / columns;
            float w = position.width / columns, h = position.height / rows;
            for (int i = 0; i < texts.Length; i++)
            {
                var cell = new Rect(position.x + (i % columns) * w, position.y + (i / columns) * h, w, h);
                if (Press(GuiState.NextControlId(), cell, GUIContent.Temp(texts[i]), style, "button", i == selected ? "selected" : null, i == selected))
                    selected = i;
            }
            return selected;
        }

        // A picture is known by its texture's name, so a player can click it; print leaves it out.
        public static void DrawTexture(Rect position, Texture image) => GuiState.Record("image", GUIContent.Temp(image?.name), null, position, null, false);
        /// <summary>
        /// Scale mode, blending, aspect, tint, border and texture coordinates passed to this and
        /// the following overloads are ignored; Unity applies them when drawing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        public static void BeginGroup(Rect position) => GuiState.PushClip(position, Vector2.zero, null);
        public static void EndGroup() => GuiState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);

        internal static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysHorizontal, bool alwaysVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var state = GuiState.Scroll(GuiState.NextControlId());
            if (state.apply) { scrollPosition = state.scroll; state.apply = false; }
            // The Layout event has no real rects yet, so it neither clamps nor remembers the position.
            if (GuiState.Current.type == EventType.Layout)
            {
                GuiState.PushClip(position, -viewRect.position - scrollPosition, state);
                return scrollPosition;
            }
            // The bars only narrow the clip rect: they are not drawn or dragged, while Unity lets
            // the player drag its scrollbars; here only the wheel scrolls.
            float barWidth = Bar(verticalScrollbar, true), barHeight = Bar(horizontalScrollbar, false);
            bool vertical = alwaysVertical || viewRect.height > position.height;
            bool horizontal = alwaysHorizontal || viewRect.width > position.width - (vertical ? barWidth : 0f);
            if (!vertical && horizontal && viewRect.height > position.height - barHeight) vertical = true;
            var clip = new Rect(position.x, position.y, position.width - (vertical ? barWidth : 0f), position.height - (horizontal ? barHeight : 0f));
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - clip.height));
            state.position = position;
            state.scroll = scrollPosition;
            state.max = new Vector2(Math.Max(0f, viewRect.width - clip.width), Math.Max(0f, viewRect.height - clip.height));
            GuiState.PushClip(clip, -viewRect.position - scrollPosition, state);
            return scrollPosition;
        }

        static float Bar(GUIStyle style, bool vertical)
        {
            if (style == null) return 0f;
            float size = vertical ? style.fixedWidth : style.fixedHeight;
            return size <= 0f ? 0f : size + (vertical ? style.margin.left : style.margin.top);
        }

        public static void EndScrollView() => EndScrollView(true);

        // A wheel over the view scrolls it; the next BeginScrollView of the same view returns the new position.
        internal static void EndScrollView(bool handleScrollWheel)
        {
            var state = GuiState.PopClip();
            Event e = GuiState.Current;
            if (state == null || !handleScrollWheel || e.type != EventType.ScrollWheel || !GuiState.HitTest(state.position)) return;
            var next = state.scroll + e.delta * 20f;
            state.scroll = new Vector2(Mathf.Clamp(next.x, 0f, state.max.x), Mathf.Clamp(next.y, 0f, state.max.y));
            state.apply = true;
            e.Use();
        }

        public static void SetNextControlName(string name) => GuiState.NameNext(name);
        public static void FocusControl(string name) => GuiState.Focus(name);
        public static string GetNameOfFocusedControl() => GuiState.FocusedName();

        public class GroupScope : IDisposable
        {
            bool disposed;
            public GroupScope(Rect position) => BeginGroup(position);
            public void Dispose() { if (disposed) return; disposed = true; EndGroup(); }
        }
    }
}
