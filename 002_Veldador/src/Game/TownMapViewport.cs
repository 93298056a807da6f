/*
 * Works out which part of the world a top-down map may show and where projected positions land on
 * screen. BoundsFor gives the scene extent. FitRange and MaxRange turn that extent into a view
 * range for a given aspect, and Confine and TryDisplay clamp a caller's center and range to it.
 * TryPoint places a viewport coordinate inside a GUI rect. Range is the half-depth of the view
 * along z, and range times aspect is the half-width along x.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game {
    // Pure terrain/viewport geometry, kept apart from TownMapPanel so marker
    // projection and panning can be tested on their own.
    public static class TownMapViewport {
        public static Bounds BoundsFor(Scene scene, System.Collections.Generic.IEnumerable<TownMapDestinations.Place> places, Vector3 player) {
            // The result is the union of all terrain footprints. Without terrain it covers every
            // place that has a building, plus the player.
            Terrain[] terrains = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Terrain>()).Where(t => t.terrainData != null).ToArray();
            Bounds result = new Bounds(player, Vector3.zero);
            if (terrains.Length > 0) {
                result = new Bounds(terrains[0].transform.position + terrains[0].terrainData.size / 2, terrains[0].terrainData.size);
                foreach (Terrain terrain in terrains.Skip(1)) result.Encapsulate(new Bounds(terrain.transform.position + terrain.terrainData.size / 2, terrain.terrainData.size));
            } else {
                foreach (TownMapDestinations.Place place in places) if (place.Building != null) result.Encapsulate(place.Position);
                result.Encapsulate(player);
                // A degenerate box, under one unit on x or z, grows by 160 on both axes so the
                // view is never zero-sized.
                if (result.size.x < 1 || result.size.z < 1) result.Expand(new Vector3(160, 0, 160));
            }
            return result;
        }
        /// <summary>
        /// For example, extents of 100 on x and 50 on z at aspect 2 give max(70, 60) = 70. That
        /// leaves a margin of 20 and never drops below 24.
        /// </summary>
        public static float FitRange(Bounds bounds, float aspect) { return Mathf.Max(24, Mathf.Max(bounds.extents.z + 20, (bounds.extents.x + 20) / Mathf.Max(0.1f, aspect))); }
        public static float MaxRange(Bounds bounds, float aspect) { return Mathf.Min(bounds.extents.z, bounds.extents.x / aspect); }
        public static void Confine(Bounds bounds, float aspect, ref Vector3 center, ref float range) {
            float limit = MaxRange(bounds, aspect);
            // When range times aspect exceeds extents.x, horizontal becomes 0 and the center locks
            // to the bounds center.
            range = Mathf.Clamp(range, Mathf.Min(12, limit), limit);
            float horizontal = Mathf.Max(0, bounds.extents.x - range * aspect), vertical = Mathf.Max(0, bounds.extents.z - range);
            center.x = Mathf.Clamp(center.x, bounds.center.x - horizontal, bounds.center.x + horizontal);
            center.z = Mathf.Clamp(center.z, bounds.center.z - vertical, bounds.center.z + vertical);
        }

        // Confines the view to where the terrain and the authored map image
        // overlap. When they do not overlap it returns false so the caller
        // keeps its fallback.
        public static bool TryDisplay(Bounds terrain, Bounds image, float aspect, ref Vector3 center, ref float range) {
            Vector3 min = Vector3.Max(terrain.min, image.min), max = Vector3.Min(terrain.max, image.max);
            if (max.x <= min.x || max.z <= min.z) return false;
            // Y is flattened because only x and z matter.
            Bounds display = new Bounds(); min.y = max.y = terrain.center.y; display.SetMinMax(min, max);
            Confine(display, aspect, ref center, ref range);
            return true;
        }
        public static bool TryPoint(Rect map, Vector3 viewport, float padding, out Vector2 point) {
            // Viewport y is flipped because GUI y grows downward. The point is written even when
            // the method returns false.
            point = map.position + new Vector2(viewport.x * map.width, (1 - viewport.y) * map.height);
            return viewport.z > 0 && float.IsFinite(viewport.x) && float.IsFinite(viewport.y) && map.width > padding * 2 && map.height > padding * 2 && point.x >= map.xMin + padding && point.x <= map.xMax - padding && point.y >= map.yMin + padding && point.y <= map.yMax - padding;
        }
    }
}
