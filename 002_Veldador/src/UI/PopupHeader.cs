/*
 * Draws a dialog header built from one source image: a nine-slice rail texture generated from
 * colours sampled out of that image, and a crest made by masking the image's pixels to transparent
 * outside the crest silhouette. Both textures are built lazily on first use and then kept in
 * static fields. Title draws centred heading text with gold lines and diamonds on both sides,
 * caching GUIContent objects and measured widths per string.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.UI
{
    /// <summary>Kraków-shaped tarnished-gold header without generic dialog bars.</summary>
    public static class PopupHeader
    {
        static readonly Dictionary<string, GUIContent> labels = new Dictionary<string, GUIContent>();
        static readonly Dictionary<string, float> widths = new Dictionary<string, float>();
        /// <summary>
        /// Returns one GUIContent per distinct string and treats null as the empty string; both
        /// caches are cleared together once 128 labels are held.
        /// </summary>
        static GUIContent Label(string text)
        {
            GUIContent label;
            if (text == null) text = "";
            if (!labels.TryGetValue(text, out label))
            {
                // ImGui UIStack uses pointer identity. Cap cache churn but never let a reused mutable
                // label or pooled content reach ImGui.
                if (labels.Count >= 128) { labels.Clear(); widths.Clear(); }
                labels[text] = label = new GUIContent(text);
            }
            return label;
        }
        static Texture2D cap;
        static GUIStyle title;
        static GUIStyle frame;
        const float CrestLeft = 85f;
        const float CrestWidth = 315f;
        const float CrestHeight = 52f;
        const float RailTop = 34f;

        /// <summary>Paints the rail first, then a transparent crest above it. No buttons, tabs or filler widgets.</summary>
        public static void Frame(Rect panel, bool showCrest = true)
        {
            if (frame == null) frame = Rail();
            // The rail starts lower on wide panels: width 355 or more gives the full 34, while a
            // 200-wide panel gives 34 × 160 / 315 ≈ 17.3.
            float top = RailTop * Mathf.Min(CrestWidth, panel.width - 40f) / CrestWidth;
            GUI.Box(new Rect(panel.x, panel.y + top, panel.width, panel.height - top), GUIContent.none, frame);
            if (showCrest) Crest(panel);
        }

        // The artwork's pale bevel apexes are meaningful; its black bench and low left eave are
        // not. A cylindrical bridge keeps those three silhouettes while making the rail continuous.
        static GUIStyle Rail()
        {
            Texture2D source = Resources.Load<Texture2D>("DialogTheme/PopupHeader");
            Color[] hi = new Color[9];
            // Samples nine vertical pixels at the crest's left edge, starting RailTop rows below
            // the image top, since texture rows count up from the bottom; they become the bevel
            // gradient.
            for (int j = 0; j < hi.Length; j++) hi[j] = source.GetPixel((int)CrestLeft, source.height - 1 - (int)RailTop - j);
            var pixels = new Color[40 * 40];
            for (int y = 0; y < 40; y++) for (int x = 0; x < 40; x++)
            {
                // A signed distance to a rounded square centred in the 40×40 tile, with inner
                // half-size 7 and corner radius 13. Its edge lands 20 pixels from the centre, the
                // tile border, and d is negative inside.
                Vector2 p = new Vector2(Mathf.Abs(x + .5f - 20f), Mathf.Abs(y + .5f - 20f)) - Vector2.one * 7f;
                float d = new Vector2(Mathf.Max(p.x, 0), Mathf.Max(p.y, 0)).magnitude + Mathf.Min(Mathf.Max(p.x, p.y), 0) - 13f;
                // Depth inside the edge: the outer eight pixels interpolate the sampled bevel
                // colours, since k at most 7 keeps hi[k+1] within the nine samples, and anything
                // deeper becomes the base colour.
                float band = Mathf.Max(0f, -d - .5f);
                int k = Mathf.FloorToInt(band);
                Color c = k < 8 ? Color.Lerp(hi[k], hi[k + 1], band - k) : DialogTheme.Base;
                // Fades alpha across the one pixel straddling the edge for an antialiased outline.
                c.a *= Mathf.Clamp01(-d + .5f);
                pixels[y * 40 + x] = c;
            }
            Texture2D result = new Texture2D(40, 40, TextureFormat.RGBA32, false) { name = "Continuous crest frame", hideFlags = HideFlags.HideAndDontSave };
            result.wrapMode = TextureWrapMode.Clamp;
            result.SetPixels(pixels);
            result.Apply(false, true);
            // A 16-pixel border keeps the rounded corners and bevel unstretched while the tile's
            // centre stretches across the panel.
            return new GUIStyle { normal = { background = result }, border = new RectOffset(16, 16, 16, 16) };
        }

        /// <summary>Draws just the top of Kraków, removing only its black cap and pale background,
        /// while leaving the gold, spires and emblem visually unchanged.</summary>
        public static void Crest(Rect panel)
        {
            // A missing source image leaves cap null, so the load is retried on each call and the
            // crest is skipped.
            if (cap == null) cap = TransparentCrest();
            if (cap == null) return;
            float width = Mathf.Min(CrestWidth, panel.width - 40f);
            // Source rect in the image's 485 by 103 reference layout: x 85 to 400 and the top 52
            // rows. The drawn height keeps the same aspect as the scaled width.
            GUI.DrawTextureWithTexCoords(new Rect(panel.center.x - width / 2f, panel.y, width, CrestHeight * width / CrestWidth), cap,
                new Rect(CrestLeft / 485f, 1f - CrestHeight / 103f, CrestWidth / 485f, CrestHeight / 103f));
        }

        static Texture2D TransparentCrest()
        {
            Texture2D source = Resources.Load<Texture2D>("DialogTheme/PopupHeader");
            if (!source) return null;
            // The rail's top edge as a polyline in 485 by 103 reference units, measured down from
            // the top; it rises from RailTop to the apex at 0 and falls back.
            Vector2[] rail = {
                new Vector2(0, RailTop), new Vector2(100, RailTop), new Vector2(112, 32), new Vector2(135, 25),
                new Vector2(160, 17), new Vector2(185, 10), new Vector2(207, 6), new Vector2(213, 6),
                new Vector2(219, 0), new Vector2(257, 0), new Vector2(264, 6), new Vector2(274, 7),
                new Vector2(298, 14), new Vector2(322, 22), new Vector2(346, 29), new Vector2(365, RailTop), new Vector2(485, RailTop)
            };
            Color32[] pixels = source.GetPixels32();
            int point = 0;
            for (int x = 0; x < source.width; x++)
            {
                float cx = x * 485f / source.width;
                while (point < rail.Length - 2 && cx > rail[point + 1].x) point++;
                float topLeft = Mathf.Lerp(rail[point].y, rail[point + 1].y, Mathf.InverseLerp(rail[point].x, rail[point + 1].x, cx)) - 1f;
                for (int y = 0; y < source.height; y++)
                {
                    // Converts the bottom-up row index to a distance from the top in reference
                    // units.
                    float cy = (source.height - 1 - y) * 103f / source.height;
                    int px = y * source.width + x;
                    // Fades alpha to zero over 16 units at each end of the crest's span (85 to
                    // 400) and over 4 units above CrestHeight.
                    float endCap = Mathf.Clamp01((cx - CrestLeft) / 16f) * Mathf.Clamp01((400f - cx) / 16f),
                        capped = Mathf.Clamp01((CrestHeight - cy) / 4f);
                    // Pixels more than two units above the rail line become fully transparent,
                    // pixels on or below it keep their alpha, and the rest are partly faded.
                    pixels[px].a = (byte)(pixels[px].a * Mathf.Clamp01(cy - topLeft + 1f) * endCap * capped);
                }
            }
            Texture2D result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = "Popup crest transparent corners", hideFlags = HideFlags.HideAndDontSave };
            result.wrapMode = TextureWrapMode.Clamp;
            result.filterMode = FilterMode.Bilinear;
            result.SetPixels32(pixels);
            result.Apply(false, true);
            return result;
        }

        public static void Title(Rect rect, string text)
        {
            if (title == null) title = new GUIStyle(DialogTheme.Heading) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip,
                padding = new RectOffset(), margin = new RectOffset() };
            GUIContent content = Label(text);
            float width;
            // Width is measured once per text, plus 20 for padding, and capped to leave at least
            // 30 of the rect free.
            if (!widths.TryGetValue(content.text, out width)) widths[content.text] = width = title.CalcSize(content).x + 20f;
            float labelWidth = Mathf.Min(rect.width - 30f, width);
            GUI.Label(new Rect(rect.center.x - labelWidth / 2f, rect.y, labelWidth, rect.height), content, title);
            // Each side line fills the space beside the label less a 12-unit gap: a 400-wide rect
            // with a 150-wide label gets 113-unit lines; under 12 no lines or diamonds are drawn.
            float line = Mathf.Max(0f, (rect.width - labelWidth) / 2f - 12f);
            if (line < 12f) return;
            float y = rect.center.y;
            Line(new Rect(rect.x, y, line, 1f));
            Line(new Rect(rect.xMax - line, y, line, 1f));
            Diamond(new Vector2(rect.x + line, y));
            Diamond(new Vector2(rect.xMax - line, y));
        }

        public static void LayoutTitle(string text, GUIStyle style = null)
        {
            GUIStyle h = style ?? DialogTheme.Heading;
            // The rect is sized with the given style, while Title always draws with its own
            // centred copy of the heading style.
            Title(GUILayoutUtility.GetRect(Label(text), h, GUILayout.ExpandWidth(true)), text);
        }

        static void Line(Rect rect)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Gold, 0, 0);
        }
        static void Diamond(Vector2 center)
        {
            Matrix4x4 previous = GUI.matrix;
            // Rotates the GUI matrix 45° about the centre so the 6×6 square draws as a diamond;
            // the matrix is restored afterwards so later drawing is not rotated.
            GUIUtility.RotateAroundPivot(45f, center);
            Line(new Rect(center.x - 3f, center.y - 3f, 6f, 6f));
            GUI.matrix = previous;
        }
    }
}
