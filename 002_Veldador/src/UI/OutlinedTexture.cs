/*
 * Draws a texture twelve times in black at 30° steps around a circle of radius stroke, then draws
 * it once more in the caller's colour on top, so only the offset edges show as an outline. It
 * draws only during Repaint and always restores GUI.color.
 */
using UnityEngine;

namespace Veldador.UI
{
    /// <summary>Draws a black halo around opaque artwork without changing its palette.</summary>
    public static class OutlinedTexture
    {
        public static void Draw(Rect rect, Texture2D texture, float stroke = 2f)
        {
            // Draw calls in non-Repaint events would do no visible work.
            if (!texture || Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            try
            {
                GUI.color = new Color(0f, 0f, 0f, old.a);
                for (int i = 0; i < 12; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    GUI.DrawTexture(new Rect(rect.x + Mathf.Cos(a) * stroke, rect.y + Mathf.Sin(a) * stroke,
                        rect.width, rect.height), texture, ScaleMode.ScaleToFit, true);
                }
                // The alpha of the black copies follows the caller's colour, so a faded caller
                // gets a faded halo.
                GUI.color = old;
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            }
            finally { GUI.color = old; }
        }
    }
}
