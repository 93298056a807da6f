/*
 * Marks fiber, wood and scrap piles on a map with a small brown dot placed through a camera's
 * viewport. In round mode, markers are limited by a region filter refreshed around the player and
 * clamped to radius 0.44 from the center. In rectangular mode the filter is skipped and dots not
 * fully inside the map are dropped. The dot texture is built lazily on first use and destroyed by
 * Dispose.
 */
using System;
using Veldador.Prototype;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Draws brown material icons for currently visible gather piles.</summary>
    public sealed class HudGatherMarkers : IDisposable
    {
        readonly GatherMarkerRegionFilter regions = new();
        Texture2D icon;

        /// <summary>
        /// Recenters the viewport point and flips y. (0.9, 0.5) gives (0.4, 0), not distant; (1.0,
        /// 0.5) has length 0.5 &gt; 0.44, so it becomes (0.44, 0) with distant true.
        /// </summary>
        public static Vector2 Project(Vector2 viewport, out bool distant)
        {
            var centered = new Vector2(viewport.x - .5f, .5f - viewport.y);
            distant = centered.magnitude > .44f;
            if (distant) centered = centered.normalized * .44f;
            return centered;
        }

        public void Draw(Rect map, Camera camera, TownGathering gathering, bool rectangular = false)
        {
            // Draws only during Repaint, so layout and input passes cost nothing.
            if (Event.current.type != EventType.Repaint || gathering == null) return;
            if (!rectangular)
            {
                var player = gathering.Flow?.player;
                if (player == null) return;
                regions.Update(gathering.gameObject.scene, player.transform.position);
            }
            foreach (var pile in gathering.AvailablePiles)
            {
                var type = (string)pile.Item?["type"];
                if (type != "fiber" && type != "wood" && type != "scrap") continue;
                if (!rectangular && !regions.Includes(pile.transform.position)) continue;
                var viewportPoint = camera.WorldToViewportPoint(pile.transform.position);
                // z at or below zero means the pile is behind the camera.
                if (viewportPoint.z <= 0) continue;
                Vector2 projected;
                projected = rectangular
                    ? new Vector2(viewportPoint.x - .5f, .5f - viewportPoint.y)
                    : Project(viewportPoint, out _);
                if (icon == null) icon = MakeIcon();
                // The offset is scaled by map size from the map's center, and a 12 px square is
                // centered there.
                var center = map.center + Vector2.Scale(projected, map.size);
                var rect = new Rect(center - Vector2.one * 12f / 2f, Vector2.one * 12f);
                // Both corners must lie inside, so dots at the map edge are skipped rather than
                // cut.
                if (rectangular && (!map.Contains(rect.min) || !map.Contains(rect.max))) continue;
                GUI.DrawTexture(rect, icon);
            }
        }

        /// <summary>
        /// Maps each of the 40×40 pixels to [−1, 1]. Color ramps from dark to brown around radius
        /// 0.64 over a 0.05 band, and alpha fades out around 0.96; at distance 0.5 the pixel is
        /// fully brown and opaque, at 0.7 dark and opaque.
        /// </summary>
        static Texture2D MakeIcon()
        {
            Color brown = new Color32(153, 104, 62, 255), dark = new Color32(48, 28, 15, 255);
            var pixels = new Color[40 * 40];
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    Vector2 p = new((x + .5f) / 40 * 2 - 1, (y + .5f) / 40 * 2 - 1);
                    float distance = p.magnitude;
                    var color = Color.Lerp(dark, brown, Mathf.Clamp01((.64f - distance) * 40 / 2f));
                    color.a = Mathf.Clamp01((.96f - distance) * 40 / 2f);
                    pixels[y * 40 + x] = color;
                }
            var texture = new Texture2D(40, 40, TextureFormat.RGBA32, false)
            { name = "Material marker â€” brown with dark outline", filterMode = FilterMode.Bilinear,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Uploads without mipmaps and drops the CPU-side copy.
            texture.SetPixels(pixels); texture.Apply(false, true);
            return texture;
        }
        public void Dispose() { if (icon != null) UnityEngine.Object.Destroy(icon); icon = null; }
    }
}
