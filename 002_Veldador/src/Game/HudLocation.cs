/*
 * Tracks the player's current place and wildlife region, and draws the place name along with
 * fading leaving and entering notices. Update is called with the player's position and scene. It
 * rebuilds the LocationMap whenever the scene changes, then feeds the resolved place and region
 * names into two LocationArrival trackers using unscaled time. Draw reads only the place tracker.
 * CurrentRegion is parsed from the region tracker's text.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Veldador.UI;

namespace Veldador.Game
{
    public sealed class HudLocation
    {
        readonly LocationArrival arrival = new(), regionArrival = new();
        LocationMap map;
        Scene scene;

        public string Current => arrival.Current;
        internal string PlaceAt(Vector3 position) => map?.Resolve(position, Time.unscaledTime);
        public UnityWildlifeRegion.LevelBand? CurrentRegion { get; private set; }

        public void Update(bool entered, Vector3 position, Scene playerScene)
        {
            // Leaving the world clears both trackers and the region.
            if (!entered) { arrival.Reset(); regionArrival.Reset(); CurrentRegion = null; return; }
            if (map == null || scene != playerScene)
            {
                // A new scene, or the first update, builds a new map and clears the arrival
                // history.
                scene = playerScene; map = new LocationMap(scene);
                arrival.Reset(); regionArrival.Reset();
            }
            arrival.Tick(map.Resolve(position, Time.unscaledTime), Time.unscaledTime);
            // A null region becomes an empty string. That fails the enum parse below, so
            // CurrentRegion becomes null.
            regionArrival.Tick(map.RegionAt(position)?.ToString() ?? "", Time.unscaledTime);
            CurrentRegion = System.Enum.TryParse(regionArrival.Current, out UnityWildlifeRegion.LevelBand band) ? band : null;
        }
        /// <summary>
        /// The width is capped at 400 and otherwise leaves 475 for the rest of the HUD; for
        /// example, a width of 700 gives 225.
        /// </summary>
        public static Rect Bounds(float width) => new(139, 10, Mathf.Min(400, width - 475), 34);
        public void Draw(float width)
        {
            if (arrival.Current == null) return;
            // Long place names shrink until they fit the bounds.
            var rect = Bounds(width);
            var style = HudArt.Label(23, true, true, TextAnchor.MiddleLeft);
            var bounds = rect;
            var titleSize = 23;
            // The font shrinks one point at a time, down to 12. Below that a long name is drawn
            // even if it overflows.
            while (titleSize > 12 && style.CalcSize(new GUIContent(arrival.Current)).x > rect.width)
                style = HudArt.Label(--titleSize, true, true, TextAnchor.MiddleLeft);
            Shadow(bounds, arrival.Current, style, DialogTheme.Text);
            // Seconds left on the welcome notice. Alpha is clamped to that value, so the notice
            // fades over its last second; with 0.5 s left it is at half alpha.
            var age = arrival.WelcomeUntil - Time.unscaledTime;
            if (age > 0)
            {
                var color = DialogTheme.Gold; color.a *= Mathf.Clamp01(age);
                var detail = new Rect(rect.x, rect.yMax, rect.width, 23);
                // When a leaving name exists, it takes the first line and pushes the entering name
                // down 23.
                if (arrival.Leaving != null) { Notice(detail, arrival.Leaving, color); detail.y += 23; }
                Notice(detail, arrival.Entering, color);
            }
        }
        static void Notice(Rect rect, string text, Color color)
        {
            var size = 16; var style = HudArt.Label(size, false, true, TextAnchor.MiddleLeft);
            // Same shrinking as the title, but from 16 down to a floor of 10.
            while (size > 10 && style.CalcSize(new GUIContent(text)).x > rect.width)
                style = HudArt.Label(--size, false, true, TextAnchor.MiddleLeft);
            Shadow(rect, text, style, color);
        }
        static void Shadow(Rect rect, string text, GUIStyle style, Color color)
        {
            // The shadow is offset 1 right and 2 down at 90% of the text alpha, and GUI.color is
            // restored afterwards.
            var old = GUI.color; GUI.color = new Color(0, 0, 0, color.a * .9f);
            GUI.Label(new Rect(rect.x + 1, rect.y + 2, rect.width, rect.height), text, style);
            GUI.color = color; GUI.Label(rect, text, style); GUI.color = old;
        }
    }
}
