// Unity stand-in: automatic IMGUI layout (GUILayout, GUILayoutOption, GUILayoutUtility). The Layout event collects entries, later events get their rects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's automatic GUILayout in two passes. During the Layout event each call
    /// records an entry or group in a LayoutCache, and Finish then sizes all widths before any
    /// heights and assigns the rects. On later events the same calls, made in the same order, read
    /// those rects back through a cursor, so a change in the sequence of calls between passes makes
    /// Next or Open throw. Options narrow an entry's size range and stretch weights, and each group
    /// shares its free space among its entries.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Temp(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image, ""), GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static void Box(Texture image, params GUILayoutOption[] options)
        {
            var content = new GUIContent(image, "");
            GUI.Box(GUILayoutUtility.GetRect(content, GUI.skin.box, options), content, GUI.skin.box);
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Temp(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            var content = GUIContent.Temp(text);
            return GUI.Toggle(GUILayoutUtility.GetRect(content, GUI.skin.toggle, options), value, content, GUI.skin.toggle);
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoTextField(GUILayoutUtility.GetRect(GUIContent.Temp(text), style, options), text, maxLength, style, '\0');

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) =>
            PasswordField(password, maskChar, GUI.skin.textField, options);
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options)
        {
            var shown = GUIContent.Temp(new string(maskChar, (password ?? "").Length));
            return GUI.DoTextField(GUILayoutUtility.GetRect(shown, style, options), password, -1, style, maskChar);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIStyle slider = GUI.skin.horizontalSlider, thumb = GUI.skin.horizontalSliderThumb;
            return GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.Temp("mmmm"), slider, options), value, leftValue, rightValue, slider, thumb);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Toolbar(selected, texts, GUI.skin.button, options);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) =>
            Grid(selected, texts, texts?.Length ?? 1, style, options);

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            Grid(selected, texts, xCount, GUI.skin.button, options);

        static int Grid(int selected, string[] texts, int columns, GUIStyle style, GUILayoutOption[] options)
        {
            texts = texts ?? new string[0];
            columns = Math.Max(1, Math.Min(columns, Math.Max(1, texts.Length)));
            int rows = (texts.Length + columns - 1) / columns;
            float cellWidth = 0f, cellHeight = 0f;
            foreach (var text in texts)
            {
                var size = style.CalcSize(GUIContent.Temp(text));
                cellWidth = Math.Max(cellWidth, size.x);
                cellHeight = Math.Max(cellHeight, size.y);
            }
            float width = cellWidth * columns, height = cellHeight * rows;
            var rect = GUILayoutUtility.GetRect(width, width, height, height, style, options);
            return GUI.Cells(rect, selected, texts, columns, style);
        }

        public static void Space(float pixels) => GuiState.Layout.Space(pixels);
        public static void FlexibleSpace() => GuiState.Layout.FlexibleSpace();

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        public static void EndHorizontal() => GuiState.Layout.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginVertical(GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);
        public static void EndVertical() => GuiState.Layout.EndGroup();

        static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            var group = GuiState.Layout.BeginGroup(vertical, style ?? GUIStyle.none, options);
            if (style != null && style != GUIStyle.none) GUI.Box(group.Rect, GUIContent.none, style);
        }

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            var area = GuiState.Layout.BeginArea(screenRect, style ?? GUIStyle.none);
            if (style != null && style != GUIStyle.none) GUI.Box(area.Rect, GUIContent.none, style);
            GuiState.PushClip(area.Rect, Vector2.zero, null);
        }

        public static void EndArea()
        {
            GuiState.Layout.EndArea();
            GuiState.PopClip();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            // The scroll group gets no padding or background style here, while Unity's shorter
            // overloads pass GUI.skin.scrollView as the background of the scroll view.
            var group = GuiState.Layout.BeginScroll(alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, options);
            return GUI.BeginScrollView(group.Rect, scrollPosition, new Rect(0f, 0f, group.clientWidth, group.clientHeight),
                alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }

        public static void EndScrollView()
        {
            GuiState.Layout.EndGroup();
            GUI.EndScrollView(true);
        }

        public class AreaScope : IDisposable
        {
            bool disposed;
            public AreaScope(Rect screenRect) => BeginArea(screenRect);
            public void Dispose() { if (disposed) return; disposed = true; EndArea(); }
        }

        public class HorizontalScope : IDisposable
        {
            bool disposed;
            public HorizontalScope(params GUILayoutOption[] options) => BeginHorizontal(options);
            public void Dispose() { if (disposed) return; disposed = true; EndHorizontal(); }
        }

        public class VerticalScope : IDisposable
        {
            bool disposed;
            public VerticalScope(params GUILayoutOption[] options) => BeginVertical(options);
            public void Dispose() { if (disposed) return; disposed = true; EndVertical(); }
        }

        public class ScrollViewScope : IDisposable
        {
            bool disposed;
            public Vector2 scrollPosition { get; }
            public ScrollViewScope(Vector2 scrollPosition, params GUILayoutOption[] options) => this.scrollPosition = BeginScrollView(scrollPosition, options);
            public void Dispose() { if (disposed) return; disposed = true; EndScrollView(); }
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, width, height, height, GUIStyle.none, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options) =>
            GetRect(minWidth, maxWidth, minHeight, maxHeight, GUIStyle.none, options);
        internal static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options) =>
            GuiState.Layout.Add(() => new LayoutEntry(minWidth, maxWidth, minHeight, maxHeight, style, options));

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style = style ?? GUIStyle.none;
            content = content ?? GUIContent.none;
            return GuiState.Layout.Add(() =>
            {
                if (style.wordWrap && style.fixedHeight == 0f) return new WrapEntry(content, style, options);
                var size = style.CalcSize(content);
                return new LayoutEntry(size.x, size.x, size.y, size.y, style, options);
            });
        }

        public static Rect GetLastRect() => GuiState.Layout.LastRect();
    }

    // One box in the layout: its size range, stretch flags and margins, and the rect the layout gives it.
    internal class LayoutEntry
    {
        internal float minWidth, maxWidth, minHeight, maxHeight;
        internal float x, y, width, height;
        // Stretch weights: free space is shared in proportion to them (a flexible space weighs 10000).
        internal float stretchWidth, stretchHeight;
        internal readonly RectOffset margin;
        internal readonly GUIStyle style;
        readonly GUILayoutOption[] options;

        internal LayoutEntry(float minW, float maxW, float minH, float maxH, GUIStyle style, GUILayoutOption[] options)
        {
            this.style = style ?? GUIStyle.none;
            this.options = options;
            margin = this.style.margin ?? new RectOffset();
            minWidth = minW; maxWidth = maxW; minHeight = minH; maxHeight = maxH;
            stretchWidth = this.style.fixedWidth == 0f && this.style.stretchWidth ? 1f : 0f;
            stretchHeight = this.style.fixedHeight == 0f && this.style.stretchHeight ? 1f : 0f;
            ApplyWidth();
            ApplyHeight();
        }

        internal Rect Rect => new Rect(x, y, width, height);

        internal virtual void CalcWidth() { }
        internal virtual void CalcHeight() { }
        internal virtual void SetHorizontal(float x, float width) { this.x = x; this.width = width; }
        internal virtual void SetVertical(float y, float height) { this.y = y; this.height = height; }

        protected bool Has(GUILayoutOption.Kind kind)
        {
            if (options != null) foreach (var o in options) if (o != null && o.kind == kind) return true;
            return false;
        }

        protected void ApplyWidth()
        {
            if (options == null) return;
            foreach (var o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: minWidth = maxWidth = o.value; stretchWidth = 0f; break;
                    case GUILayoutOption.Kind.MinWidth: minWidth = o.value; if (maxWidth < minWidth) maxWidth = minWidth; break;
                    case GUILayoutOption.Kind.MaxWidth: maxWidth = o.value; if (minWidth > maxWidth) minWidth = maxWidth; break;
                    case GUILayoutOption.Kind.ExpandWidth: stretchWidth = o.value; break;
                }
            }
        }

        protected void ApplyHeight()
        {
            if (options == null) return;
            foreach (var o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Height: minHeight = maxHeight = o.value; stretchHeight = 0f; break;
                    case GUILayoutOption.Kind.MinHeight: minHeight = o.value; if (maxHeight < minHeight) maxHeight = minHeight; break;
                    case GUILayoutOption.Kind.ExpandHeight: stretchHeight = o.value; break;
                }
            }
        }
    }

    // Word-wrapped content: its height follows the width the layout gives it.
    internal sealed class WrapEntry : LayoutEntry
    {
        readonly GUIContent content;

        internal WrapEntry(GUIContent content, GUIStyle style, GUILayoutOption[] options) : base(0f, 0f, 0f, 0f, style, options)
        {
            this.content = content;
            CalcWidth();
        }

        internal override void CalcWidth()
        {
            if (Has(GUILayoutOption.Kind.Width)) return;
            style.CalcMinMaxWidth(content, out minWidth, out maxWidth);
            ApplyWidth();
        }

        internal override void CalcHeight()
        {
            if (Has(GUILayoutOption.Kind.Height)) return;
            minHeight = maxHeight = style.CalcHeight(content, width);
            ApplyHeight();
        }
    }

    // A horizontal or vertical run of entries with the style's padding around them.
    internal class LayoutGroup : LayoutEntry
    {
        internal readonly List<LayoutEntry> entries = new List<LayoutEntry>();
        internal bool isVertical = true, resetCoords;
        internal int cursor;
        readonly bool fixedStretchWidth, fixedStretchHeight;

        internal LayoutGroup(GUIStyle style, GUILayoutOption[] options) : base(0f, 0f, 0f, 0f, style, options)
        {
            fixedStretchWidth = Has(GUILayoutOption.Kind.Width) || Has(GUILayoutOption.Kind.ExpandWidth);
            fixedStretchHeight = Has(GUILayoutOption.Kind.Height) || Has(GUILayoutOption.Kind.ExpandHeight);
        }

        RectOffset Padding => style.padding ?? new RectOffset();

        internal void ResetCursor()
        {
            cursor = 0;
            foreach (var e in entries) if (e is LayoutGroup g) g.ResetCursor();
        }

        // Between two entries the larger of the facing margins applies.
        float Margins(bool vertical)
        {
            float total = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                var m = entries[i].margin;
                float before = vertical ? m.top : m.left, after = vertical ? m.bottom : m.right;
                float previous = i == 0 ? 0f : vertical ? entries[i - 1].margin.bottom : entries[i - 1].margin.right;
                total += i == 0 ? before : Math.Max(before, previous) - previous;
                total += after;
            }
            return total;
        }

        protected void MeasureWidth()
        {
            float min = 0f, max = 0f;
            bool stretch = false;
            foreach (var e in entries)
            {
                e.CalcWidth();
                stretch |= e.stretchWidth > 0f;
                if (isVertical)
                {
                    min = Math.Max(min, e.minWidth + e.margin.horizontal);
                    max = Math.Max(max, e.maxWidth + e.margin.horizontal);
                }
                else { min += e.minWidth; max += e.maxWidth; }
            }
            if (!isVertical) { float m = Margins(false); min += m; max += m; }
            minWidth = min + Padding.horizontal;
            maxWidth = max + Padding.horizontal;
            if (!fixedStretchWidth) stretchWidth = (style.fixedWidth == 0f && style.stretchWidth) || stretch ? 1f : 0f;
        }

        protected void MeasureHeight()
        {
            float min = 0f, max = 0f;
            bool stretch = false;
            foreach (var e in entries)
            {
                e.CalcHeight();
                stretch |= e.stretchHeight > 0f;
                if (!isVertical)
                {
                    min = Math.Max(min, e.minHeight + e.margin.vertical);
                    max = Math.Max(max, e.maxHeight + e.margin.vertical);
                }
                else { min += e.minHeight; max += e.maxHeight; }
            }
            if (isVertical) { float m = Margins(true); min += m; max += m; }
            minHeight = min + Padding.vertical;
            maxHeight = max + Padding.vertical;
            if (!fixedStretchHeight) stretchHeight = (style.fixedHeight == 0f && style.stretchHeight) || stretch ? 1f : 0f;
        }

        internal override void CalcWidth() { MeasureWidth(); ApplyWidth(); }
        internal override void CalcHeight() { MeasureHeight(); ApplyHeight(); }

        internal override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            LayOut(false, (resetCoords ? 0f : x) + Padding.left, width - Padding.horizontal);
        }

        internal override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            LayOut(true, (resetCoords ? 0f : y) + Padding.top, height - Padding.vertical);
        }

        // Along the run the free space first grows entries from their minimum towards their maximum, then goes to stretching entries;
        // across the run each entry takes the full size (stretching) or its size clamped to it.
        protected void LayOut(bool vertical, float start, float size)
        {
            if (vertical != isVertical)
            {
                foreach (var e in entries)
                {
                    float before = vertical ? e.margin.top : e.margin.left;
                    float room = size - (vertical ? e.margin.vertical : e.margin.horizontal);
                    float min = vertical ? e.minHeight : e.minWidth, max = vertical ? e.maxHeight : e.maxWidth;
                    bool stretch = (vertical ? e.stretchHeight : e.stretchWidth) > 0f;
                    float s = stretch ? Math.Max(room, min) : Mathf.Clamp(room, min, Math.Max(min, max));
                    if (vertical) e.SetVertical(start + before, s); else e.SetHorizontal(start + before, s);
                }
                return;
            }
            float sumMin = 0f, sumMax = 0f;
            float weights = 0f;
            foreach (var e in entries)
            {
                sumMin += vertical ? e.minHeight : e.minWidth;
                sumMax += vertical ? e.maxHeight : e.maxWidth;
                weights += vertical ? e.stretchHeight : e.stretchWidth;
            }
            float free = size - Margins(vertical);
            float position = start, previousAfter = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                float min = vertical ? e.minHeight : e.minWidth, max = Math.Max(min, vertical ? e.maxHeight : e.maxWidth);
                float weight = vertical ? e.stretchHeight : e.stretchWidth;
                float s;
                if (free <= sumMin) s = min;
                else if (free < sumMax) s = sumMax > sumMin ? min + (max - min) * (free - sumMin) / (sumMax - sumMin) : min;
                else s = max + (weights > 0f ? (free - sumMax) * weight / weights : 0f);
                float before = vertical ? e.margin.top : e.margin.left;
                position += i == 0 ? before : Math.Max(before, previousAfter) - previousAfter;
                if (vertical) e.SetVertical(position, s); else e.SetHorizontal(position, s);
                previousAfter = vertical ? e.margin.bottom : e.margin.right;
                position += s + previousAfter;
            }
        }
    }

    // A scroll view: as small as allowed outside, its content laid out at full size inside.
    internal sealed class ScrollGroup : LayoutGroup
    {
        internal float clientWidth, clientHeight;
        readonly float barWidth, barHeight;
        bool needsVertical, needsHorizontal;
        float contentMinWidth, contentMinHeight;

        internal ScrollGroup(bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical, GUILayoutOption[] options)
            : base(GUIStyle.none, options)
        {
            needsVertical = alwaysVertical;
            needsHorizontal = alwaysHorizontal;
            barWidth = vertical != null && vertical.fixedWidth > 0f ? vertical.fixedWidth + vertical.margin.left : 0f;
            barHeight = horizontal != null && horizontal.fixedHeight > 0f ? horizontal.fixedHeight + horizontal.margin.top : 0f;
            resetCoords = true;
            stretchWidth = stretchHeight = 1f;
            ApplyWidth();
            ApplyHeight();
        }

        internal override void CalcWidth()
        {
            MeasureWidth();
            contentMinWidth = minWidth;
            minWidth = Math.Min(minWidth, 32f) + (needsVertical ? barWidth : 0f);
            maxWidth += needsVertical ? barWidth : 0f;
            stretchWidth = 1f;
            ApplyWidth();
        }

        internal override void SetHorizontal(float x, float width)
        {
            this.x = x;
            this.width = width;
            float inner = width - (needsVertical ? barWidth : 0f);
            if (inner < contentMinWidth) needsHorizontal = true;
            clientWidth = Math.Max(inner, contentMinWidth);
            LayOut(false, 0f, clientWidth);
        }

        internal override void CalcHeight()
        {
            MeasureHeight();
            contentMinHeight = minHeight;
            minHeight = Math.Min(minHeight, 32f) + (needsHorizontal ? barHeight : 0f);
            maxHeight += needsHorizontal ? barHeight : 0f;
            stretchHeight = 1f;
            ApplyHeight();
        }

        internal override void SetVertical(float y, float height)
        {
            this.y = y;
            this.height = height;
            float inner = height - (needsHorizontal ? barHeight : 0f);
            if (contentMinHeight > inner && !needsVertical)
            {
                // The vertical bar takes width from the content, which may wrap to a new height.
                needsVertical = true;
                SetHorizontal(x, width);
                MeasureHeight();
                contentMinHeight = minHeight;
                ApplyHeight();
            }
            clientHeight = Math.Max(inner, contentMinHeight);
            LayOut(true, 0f, clientHeight);
        }
    }

    // One behaviour's layout: the screen-wide group, the areas, and the stack of open groups.
    internal sealed class LayoutCache
    {
        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        LayoutGroup top;
        readonly List<LayoutGroup> areas = new List<LayoutGroup>();
        readonly List<LayoutGroup> stack = new List<LayoutGroup>();
        int areaCursor;
        bool layout;

        LayoutGroup Current => stack[stack.Count - 1];
        internal int Depth => stack.Count;

        internal void Begin(bool layoutEvent)
        {
            layout = layoutEvent;
            stack.Clear();
            areaCursor = 0;
            if (layoutEvent || top == null) { top = new LayoutGroup(GUIStyle.none, null); areas.Clear(); }
            else { top.ResetCursor(); foreach (var a in areas) a.ResetCursor(); }
            stack.Add(top);
        }

        // After the Layout event: sizes first across, then down (wrapped text needs its width), the screen group and then each area.
        internal void Finish()
        {
            top.CalcWidth();
            top.SetHorizontal(0f, Screen.width);
            top.CalcHeight();
            top.SetVertical(0f, Screen.height);
            foreach (var area in areas)
            {
                area.CalcWidth();
                area.SetHorizontal(area.x, area.width);
                area.CalcHeight();
                area.SetVertical(area.y, area.height);
            }
        }

        LayoutEntry Next()
        {
            var group = Current;
            if (group.cursor >= group.entries.Count)
                throw new ArgumentException($"Getting control {group.cursor}'s position in a group with only {group.entries.Count} controls when doing {GuiState.Current.type}\nAborting");
            return group.entries[group.cursor++];
        }

        // Once a control has used the event, the rest of that pass gets placeholder rects and groups, as in Unity.
        static bool Used => GuiState.Current.type == EventType.Used;

        internal Rect Add(Func<LayoutEntry> make)
        {
            if (Used) return Dummy;
            if (!layout) return Next().Rect;
            Current.entries.Add(make());
            return Dummy;
        }

        internal Rect LastRect()
        {
            if (layout || Used) return Dummy;
            var group = Current;
            return group.cursor == 0 ? Dummy : group.entries[group.cursor - 1].Rect;
        }

        internal void Space(float pixels)
        {
            bool vertical = Current.isVertical;
            Add(() => new LayoutEntry(vertical ? 0f : pixels, vertical ? 0f : pixels, vertical ? pixels : 0f, vertical ? pixels : 0f, GUIStyle.none,
                new[] { new GUILayoutOption(vertical ? GUILayoutOption.Kind.ExpandWidth : GUILayoutOption.Kind.ExpandHeight, 0f) }));
        }

        internal void FlexibleSpace()
        {
            bool vertical = Current.isVertical;
            Add(() => new LayoutEntry(0f, 0f, 0f, 0f, GUIStyle.none, new[]
            {
                new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, vertical ? 0f : 10000f),
                new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, vertical ? 10000f : 0f)
            }));
        }

        T Open<T>(Func<T> make) where T : LayoutGroup
        {
            T group;
            if (layout || Used)
            {
                group = make();
                if (layout) Current.entries.Add(group);
            }
            else
            {
                group = Next() as T ?? throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + GuiState.Current.type);
                group.ResetCursor();
            }
            stack.Add(group);
            return group;
        }

        internal LayoutGroup BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) =>
            Open(() => new LayoutGroup(style, options) { isVertical = vertical });

        internal ScrollGroup BeginScroll(bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical, GUILayoutOption[] options) =>
            Open(() => new ScrollGroup(alwaysHorizontal, alwaysVertical, horizontal, vertical, options));

        internal void EndGroup()
        {
            if (stack.Count <= 1) { Debug.LogError("EndLayoutGroup: BeginLayoutGroup must be called first."); return; }
            stack.RemoveAt(stack.Count - 1);
        }

        // An area is laid out on its own at a fixed rect; its entries are placed relative to it.
        internal LayoutGroup BeginArea(Rect rect, GUIStyle style)
        {
            LayoutGroup area;
            if (layout || Used)
            {
                area = new LayoutGroup(style, new[] { GUILayout.Width(rect.width), GUILayout.Height(rect.height) })
                {
                    resetCoords = true, x = rect.x, y = rect.y, width = rect.width, height = rect.height
                };
                if (layout) areas.Add(area);
            }
            else
            {
                if (areaCursor >= areas.Count)
                    throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + GuiState.Current.type);
                area = areas[areaCursor++];
                area.ResetCursor();
            }
            stack.Add(area);
            return area;
        }

        internal void EndArea() => EndGroup();
    }
}
