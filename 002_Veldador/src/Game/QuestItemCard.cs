/*
 * Draws an item card with a framed box, the icon or supplied artwork, a gold divider, the name
 * with a tooltip, the count and an optional tick. Layout reserves a fixed-height rect in the
 * GUILayout flow, draws into it and adds 4 units of space. Cards narrower than 300 units use
 * compact sizing and never show the tick.
 */
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game
{
    internal static class QuestItemCard
    {
        internal const float Height = 84f;

        internal static void Draw(Rect rect, string icon, string name, string count, bool complete = false,
            Texture2D artwork = null)
        {
            GUI.Box(rect, GUIContent.none, DialogTheme.Card);
            // The slot is 73 units wide, or 52.2 when narrow, capped at the card height minus 11.
            // At height 84 a wide card gets min(73, 73) = 73.
            float slot = Mathf.Min(rect.width < 300f ? 52.2f : 73f, rect.height - 11f);
            var iconRect = new Rect(rect.x + 8f, rect.y + (rect.height - slot) / 2f, slot, slot);
            // The picture sits 4 units inside the slot on each side.
            var pictureRect = new Rect(iconRect.x + 4f, iconRect.y + 4f, slot - 8f, slot - 8f);
            if (artwork != null) GUI.DrawTexture(pictureRect, artwork, ScaleMode.ScaleToFit);
            else HudArt.Icon(pictureRect, icon);
            float divider = iconRect.xMax + 8f;
            GUI.DrawTexture(new Rect(divider, rect.y + 10f, 1f, rect.height - 20f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, DialogTheme.Gold, 0f, 0f);
            float x = divider + 14f;
            // The text runs from just past the divider to 10 units before the right edge, and is
            // never narrower than 20.
            float w = Mathf.Max(20f, rect.xMax - x - 10f);
            GUI.Label(new Rect(x, rect.y + 8f, w, 38f), new GUIContent(name, name), QuestPanelStyle.Name);
            GUI.Label(new Rect(x, rect.y + 45f, w, 29f), count,
                rect.width < 300f ? QuestPanelStyle.CompactCount : QuestPanelStyle.Count);
            if (complete && rect.width >= 300f)
                GUI.Label(new Rect(rect.xMax - 38f, rect.y + 41f, 30f, 34f), "✓", QuestPanelStyle.Count);
        }

        internal static void Layout(float width, string icon, string name, string count, bool complete = false)
        {
            Draw(GUILayoutUtility.GetRect(width, Height, GUILayout.Width(width), GUILayout.ExpandHeight(false)),
                icon, name, count, complete);
            GUILayout.Space(4f);
        }
    }
}
