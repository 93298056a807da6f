/*
 * Draws the minimap's zoom buttons at fixed fractions of the map rect. Plus divides the range by
 * 1.25 (24 → 19.2) and minus multiplies it by 1.25.
 */
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
    public static class HudMapZoom
    {
        public static void Draw(Rect mapRect, HudMap map)
        {
            if (Button(mapRect, .905f, .687f, "+", "Zoom map in")) map.Zoom(1 / 1.25f);
            if (Button(mapRect, .855f, .791f, "−", "Zoom map out")) map.Zoom(1.25f);
        }

        static bool Button(Rect map, float x, float y, string symbol, string tooltip)
        {
            // Each button is 9.5% of the map width, centred on a fractional position inside the
            // map rect.
            var size = map.width * .095f;
            var center = map.position + new Vector2(map.width * x, map.height * y);
            var rect = new Rect(center - Vector2.one * size / 2, Vector2.one * size);
            // The symbol is painted here; the invisible button below performs the click.
            var color = GUI.color;
            // The symbol turns a warm tint while the mouse is over it, and the colour is restored
            // before the button is drawn.
            if (rect.Contains(Event.current.mousePosition)) GUI.color = new Color(1, .88f, .6f);
            GUI.Label(rect, symbol, HudArt.Label(19, false, false, TextAnchor.MiddleCenter));
            GUI.color = color;
            return GUI.Button(rect, new GUIContent("", tooltip), GUIStyle.none);
        }
    }
}
