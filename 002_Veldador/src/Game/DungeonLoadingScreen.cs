/*
 * Draws a full-screen loading overlay in immediate-mode GUI: opaque backdrop, optional crest,
 * title and detail text, and a sliding bar, all scaled to the screen. Draw must run inside OnGUI;
 * it saves GUI matrix, color, depth and enabled state and restores them in finally, even if
 * drawing throws.
 */
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
    internal static class DungeonLoadingScreen
    {
        private static GUIStyle titleStyle, detailStyle;
        private static Texture2D crest;

        internal static void Draw(string title, string detail)
        {
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            int oldDepth = GUI.depth;
            bool oldEnabled = GUI.enabled;
            try
            {
                // Identity matrix and lowest depth make the overlay cover the real screen in front
                // of other GUI scripts.
                GUI.matrix = Matrix4x4.identity;
                GUI.depth = int.MinValue;
                GUI.enabled = true;
                Fill(new Rect(0, 0, Screen.width, Screen.height), DialogTheme.Base);
                GUI.color = Color.white;
                using (DialogTheme.Use())
                {
                    // Styles and crest are created once and cached; font sizes are reset on every
                    // call.
                    if (titleStyle == null) titleStyle = new GUIStyle(DialogTheme.Title) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                    if (detailStyle == null) detailStyle = new GUIStyle(DialogTheme.Body) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                    if (crest == null) crest = Resources.Load<Texture2D>("DialogTheme/Crest");
                    // Scaled against 960x540 and kept within .5 to 1.5; at 1920x1080 the ratio 2
                    // is clamped to 1.5.
                    float ratio = Mathf.Clamp(Mathf.Min(Screen.width / 960f, Screen.height / 540f), .5f, 1.5f);
                    float width = Mathf.Min(600f * ratio, Screen.width - 32f);
                    float x = (Screen.width - width) * .5f;
                    float y = Screen.height * .5f - 115f * ratio;
                    if (crest != null) GUI.DrawTexture(new Rect(Screen.width * .5f - 64f * ratio, y, 128f * ratio, 60f * ratio), crest, ScaleMode.ScaleToFit);
                    titleStyle.fontSize = Mathf.RoundToInt(30f * ratio);
                    detailStyle.fontSize = Mathf.RoundToInt(15f * ratio);
                    GUI.Label(new Rect(x, y + 76f * ratio, width, 72f * ratio), title, titleStyle);
                    GUI.Label(new Rect(x, y + 153f * ratio, width, 52f * ratio), detail, detailStyle);
                    var rule = new Rect(Screen.width * .5f - 120f * ratio, y + 230f * ratio, 240f * ratio, 3f * ratio);
                    Fill(rule, DialogTheme.Border);
                    // Unscaled time keeps the bar moving while the game is paused; a segment 23%
                    // of the rule's width ping-pongs across it.
                    float segment = rule.width * .23f, t = Mathf.PingPong(Time.unscaledTime * .65f, 1f);
                    Fill(new Rect(rule.x + t * (rule.width - segment), rule.y, segment, rule.height), DialogTheme.Gold);
                }
                // Input is marked used so GUI code after this call in the same pass does not act
                // on it.
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel)
                    Event.current.Use();
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.depth = oldDepth;
                GUI.enabled = oldEnabled;
            }
        }

        /// <summary>
        /// Tints the white texture, then resets color to white.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}
