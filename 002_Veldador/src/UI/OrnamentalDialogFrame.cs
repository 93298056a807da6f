/*
 * Draws a frame texture as a 3-column by 5-row grid. The outer edges and corners keep a scaled
 * size, the spans between them stretch, and a middle row holds the side ornament at its fixed
 * height. Cell edges are rounded to device pixels through the current GUI matrix so neighbouring
 * cells meet without gaps.
 */
using UnityEngine;

namespace Veldador.UI
{
    /// <summary>Renders the same continuous oak/wrought-iron perimeter as the HUD minimap.</summary>
    public static class OrnamentalDialogFrame
    {
        static Texture2D frame;

        public static void Draw(Rect rect, bool leftDiamond = true)
        {
            if (!frame) frame = Resources.Load<Texture2D>("Hud/minimap-quest-frame");
            if (!frame) return;
            // Scale is at most 0.5 and shrinks for small rects: a rect 100 wide gives 100/132 =
            // 0.76, so 0.5 still applies, while a rect 50 wide gives 0.38.
            float o = Mathf.Min(0.5f, rect.width / 132f, rect.height / 144f);
            // Column and row boundaries in the texture's 657 by 144 pixel layout; rows 41 to 103
            // hold the middle ornament.
            float[] u = { 0f, 66f, 591f, 657f }, h = { 0f, 40f, 41f, 103f, 104f, 144f };
            float side = 66f * o, tbw = 40f * o, corner = 62f * o;
            float[] x = { rect.x, rect.x + side, rect.xMax - side, rect.xMax };
            float[] y = { rect.y, rect.y + tbw, rect.center.y - corner / 2f, rect.center.y + corner / 2f, rect.yMax - tbw, rect.yMax };
            SnapEdges(x, GUI.matrix.m00, GUI.matrix.m03); SnapEdges(y, GUI.matrix.m11, GUI.matrix.m13);
            for (int j = 0; j < 5; j++) for (int i = 0; i < 3; i++)
            {
                // Without the left diamond, the left middle cell stretches the one-pixel row 40 to
                // 41 instead of the ornament row.
                float fy = !leftDiamond && i == 0 && j == 2 ? 40f : h[j], fn = !leftDiamond && i == 0 && j == 2 ? 41f : h[j + 1];
                GUI.DrawTextureWithTexCoords(new Rect(x[i], y[j], x[i + 1] - x[i], y[j + 1] - y[j]), frame,
                    new Rect(u[i] / 657f, 1f - fn / 144f, (u[i + 1] - u[i]) / 657f, (fn - fy) / 144f));
            }
        }

        internal static void SnapEdges(float[] edges, float scale, float offset)
        {
            // A near-zero matrix scale would divide by zero, so the edges are left unsnapped.
            if (Mathf.Abs(scale) < 0.00001f) return;
            for (int i = 0; i < edges.Length; i++) edges[i] = (Mathf.Round(edges[i] * scale + offset) - offset) / scale;
        }
    }
}
