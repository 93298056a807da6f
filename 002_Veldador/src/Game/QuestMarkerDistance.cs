/*
 * Draws quest marker glyphs with a dark one-pixel outline and, for some markers, a distance label
 * under the badge. Both classes save GUI.color, contentColor and enabled, force them to white and
 * enabled, and restore them in a finally block. The dark copy is drawn offset left, right, up and
 * down before the real glyph goes on top. QuestMarkerDistance only labels "◇" and "?" markers, and
 * only during Repaint once the player has entered the game.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    internal static class QuestMarkerDistance
    {
        /// <summary>
        /// Built lazily on the first labelled draw and then reused.
        /// </summary>
        private static GUIStyle text, shadow;
        /// <summary>
        /// One cached label per whole-metre value; the cache is emptied once it holds 4096 entries,
        /// which bounds its growth.
        /// </summary>
        private static readonly Dictionary<int, GUIContent> labels = new Dictionary<int, GUIContent>();

        /// <summary>
        /// Rounds up, e.g. 12.1 m shows as 13.
        /// </summary>
        internal static int Metres(Vector3 player, Vector3 target) => Mathf.CeilToInt(Vector3.Distance(player, target));

        internal static void Draw(Rect badge, QuestMarkerStyle.Marker marker, Vector3 target)
        {
            // Drawing only on Repaint skips layout and input passes, which would otherwise draw
            // the label more than once per frame.
            if (Event.current.type != EventType.Repaint || marker == null || (marker.Symbol != "◇" && marker.Symbol != "?")) return;
            var flow = GameFlow.Current;
            if (flow == null || flow.Entered != true || flow.player == null) return;
            var metres = Metres(flow.player.transform.position, target);
            // Reuses a label for a distance already seen instead of building new text every frame.
            if (!labels.TryGetValue(metres, out var label)) { if (labels.Count >= 4096) labels.Clear(); labels[metres] = label = new GUIContent(metres.ToString(System.Globalization.CultureInfo.InvariantCulture) + "m"); }
            if (text == null)
            {
                text = new GUIStyle(HudArt.Label(14, false, true, TextAnchor.MiddleCenter)) { alignment = TextAnchor.MiddleCenter, wordWrap = false, padding = new RectOffset(), margin = new RectOffset() };
                text.normal.textColor = new Color32(237, 234, 225, 255);
                shadow = new GUIStyle(text);
                shadow.normal.textColor = Color.black;
            }
            // At least 64 wide with 8 of padding, e.g. a 30-wide measured label still gets a
            // 64-wide rect.
            var width = Mathf.Max(64f, text.CalcSize(label).x + 8f);
            // Centred horizontally under the badge, with a 2-pixel gap and a fixed 20-pixel
            // height.
            var rect = new Rect(badge.center.x - width / 2f, badge.yMax + 2f, width, 20f);
            var color = GUI.color;
            var content = GUI.contentColor;
            var enabled = GUI.enabled;
            try
            {
                GUI.contentColor = Color.white;
                GUI.color = Color.white;
                GUI.enabled = true;
                GUI.Label(new Rect(rect.x - 1, rect.y, rect.width, rect.height), label, shadow);
                GUI.Label(new Rect(rect.x + 1, rect.y, rect.width, rect.height), label, shadow);
                GUI.Label(new Rect(rect.x, rect.y - 1, rect.width, rect.height), label, shadow);
                GUI.Label(new Rect(rect.x, rect.y + 1, rect.width, rect.height), label, shadow);
                GUI.Label(rect, label, text);
            }
            finally { GUI.color = color; GUI.contentColor = content; GUI.enabled = enabled; }
        }
    }

    // GUI.Label with explicit rect does not source-over a semi-transparent tint
    // on every backend. Draw a calibrated neutral glyph, then tint it opaquely.
    internal static class QuestMarkerGlyph
    {
        internal static Rect SecondaryRect(Rect primary)
        {
            // Diameter is 62.5% of the primary width, at least 12, e.g. a 32-wide primary gives a
            // 20-wide secondary.
            var diameter = Mathf.Max(12f, primary.width * 0.625f);
            // Overhangs the lower-right corner, e.g. with diameter 20 the rect starts 10 left of
            // xMax and 12 above yMax.
            return new Rect(primary.xMax - diameter * 0.5f, primary.yMax - diameter * 0.6f, diameter, diameter);
        }

        internal static Rect DrawSecondary(Rect primary, QuestMarkerStyle.Marker marker)
        {
            // Returns the primary rect when there is no secondary, so callers always get a rect
            // back.
            if (marker?.Secondary == null) return primary;
            var secondary = SecondaryRect(primary);
            var color = GUI.color;
            GUI.color = Color.white;
            // The frame is drawn with a white tint so the caller's GUI.color does not recolour it.
            HudArt.Frame(secondary, "level");
            GUI.color = color;
            // Font size is 82% of the secondary height, e.g. 20 gives 16.
            Draw(secondary, marker.Secondary.Symbol, marker.Secondary.Color, HudArt.Label(Mathf.RoundToInt(secondary.height * 0.82f), false, true, TextAnchor.MiddleCenter));
            return secondary;
        }

        internal static void Draw(Rect rect, string symbol, Color color, GUIStyle source)
        {
            var oldColor = GUI.color;
            var oldContent = GUI.contentColor;
            var enabled = GUI.enabled;
            try
            {
                GUI.contentColor = Color.white;
                GUI.color = Color.white;
                GUI.enabled = true;
                // The source style is copied, so recolouring here leaves the caller's style
                // unchanged.
                var dark = new GUIStyle(source);
                dark.normal.textColor = new Color(0.025f, 0.04f, 0.05f, 1f);
                GUI.Label(new Rect(rect.x - 1, rect.y, rect.width, rect.height), symbol, dark);
                GUI.Label(new Rect(rect.x + 1, rect.y, rect.width, rect.height), symbol, dark);
                GUI.Label(new Rect(rect.x, rect.y - 1, rect.width, rect.height), symbol, dark);
                GUI.Label(new Rect(rect.x, rect.y + 1, rect.width, rect.height), symbol, dark);
                // Color is a struct parameter, so forcing alpha changes only this local copy.
                color.a = 1f;
                dark.normal.textColor = color;
                GUI.Label(rect, symbol, dark);
            }
            finally { GUI.color = oldColor; GUI.contentColor = oldContent; GUI.enabled = enabled; }
        }
    }
}
