using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
    /// <summary>Small HUD drawings shared by the action bar, the maps and their markers.</summary>
    public static class HudPaint
    {
        /// <summary>HUD lettering; the same as HudArt.Text.</summary>
        public static void Text(Rect rect, string text, int size, bool heading = false, bool bold = false) =>
            HudArt.Text(rect, text, size, heading, bold);

        /// <summary>A dark disc with a gold rim, set behind a small icon.</summary>
        public static void Circle(Rect rect)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Base, 0, rect.width / 2);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Gold, 1, rect.width / 2);
        }

        /// <summary>
        /// The Keeper's marker: a disc with an arrow turned clockwise from screen-up by the given
        /// degrees. The maps look down with north up, so callers pass 180 plus the Keeper's yaw.
        /// </summary>
        public static void Direction(Rect rect, float degrees)
        {
            Circle(rect);
            Matrix4x4 previous = GUI.matrix;
            Color color = GUI.color;
            GUIUtility.RotateAroundPivot(degrees, rect.center);
            GUI.color = DialogTheme.Gold;
            GUI.Label(rect, "▲", HudArt.Label(Mathf.RoundToInt(rect.height * .6f), false, true));
            GUI.color = color;
            GUI.matrix = previous;
        }
    }
}
