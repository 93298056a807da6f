/*
 * Works out which gather piles belong to the player's current area and which pile the cursor is
 * over. GatherMarkerRegionFilter scans a scene once for wildlife regions and location zones, asks
 * PlayerRegionStreaming which region the player is in on each update, and falls back to the
 * highest-priority location zone when the player is in no region. Call Update before Includes or
 * IncludesQuest. GatherPicking projects pile bounds into GUI coordinates, checks line of sight
 * with a raycast, and scores candidates so icon hits win first, then closeness to the cursor, then
 * distance from the camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    public sealed class GatherMarkerRegionFilter
    {
        readonly List<UnityWildlifeRegion> regions = new();
        readonly List<GameObject> roots = new();
        readonly List<UnityWildlifeRegion> found = new();
        readonly List<LocationZone> locations = new();
        readonly List<LocationZone> foundLocations = new();
        readonly PlayerRegionStreaming ownership = new();
        LocationZone questLocation;
        Scene cachedScene;
        bool initialized;

        public void Update(Scene scene, Vector3 player)
        {
            // An invalid or unloaded scene clears the cached state, so the next valid scene is
            // scanned again.
            if (!scene.IsValid() || !scene.isLoaded)
            {
                ownership.SetRegions(null);
                questLocation = null;
                initialized = false;
                return;
            }
            // Rescans happen only on the first call or when the scene changes; inactive children
            // are included.
            if (!initialized || cachedScene != scene)
            {
                regions.Clear();
                locations.Clear();
                roots.Clear();
                scene.GetRootGameObjects(roots);
                foreach (var root in roots)
                {
                    found.Clear();
                    root.GetComponentsInChildren(true, found);
                    regions.AddRange(found);
                    foundLocations.Clear();
                    root.GetComponentsInChildren(true, foundLocations);
                    locations.AddRange(foundLocations);
                }
                ownership.SetRegions(regions.ToArray());
                cachedScene = scene;
                initialized = true;
            }
            ownership.Update(player);
            questLocation = null;
            // Location zones are used only when the player is in no region; with >=, a later zone
            // wins a priority tie.
            if (ownership.Current == null)
                foreach (var location in locations)
                    if (location != null && location.Contains(player) &&
                        (questLocation == null || location.priority >= questLocation.priority))
                        questLocation = location;
        }

        /// <summary>
        /// False whenever the player is in no region; otherwise the position must belong to the
        /// player's region.
        /// </summary>
        public bool Includes(Vector3 position) =>
            ownership.Current != null && ownership.Owner(position) == ownership.Current;

        /// <summary>
        /// Inside a region this is the same as Includes; outside one, the position must lie in no
        /// region and inside the chosen location zone.
        /// </summary>
        public bool IncludesQuest(Vector3 position) =>
            ownership.Current != null ? Includes(position) :
                questLocation != null && ownership.Owner(position) == null && questLocation.Contains(position);
    }

    public static class GatherPicking
    {
        /// <summary>
        /// The ray stops 0.05 short of the anchor so the target surface itself doesn't block it.
        /// The anchor counts as visible when nothing is hit or the hit collider belongs to this
        /// pile, and triggers are ignored.
        /// </summary>
        public static bool Visible(Camera camera, Vector3 anchor, GatherPile pile)
        {
            var direction = anchor - camera.transform.position;
            return !Physics.Raycast(camera.transform.position, direction.normalized, out var hit,
                    Mathf.Max(0, direction.magnitude - .05f), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
                hit.collider.GetComponentInParent<GatherPile>() == pile;
        }

        public static Rect ProjectBounds(Camera camera, Bounds bounds)
        {
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose the sign of the x, y and z extents; for example
                // corner 5 (binary 101) gives +x, -y, +z.
                var world = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var screen = camera.WorldToScreenPoint(world);
                // If any corner is at or behind the near plane, the result is the default
                // zero-size rect.
                if (screen.z <= camera.nearClipPlane) return default;
                // Screen y starts at the bottom and GUI y at the top, so y is flipped.
                var uiPoint = new Vector2(screen.x, Screen.height - screen.y);
                min = Vector2.Min(min, uiPoint);
                max = Vector2.Max(max, uiPoint);
            }
            var center = (min + max) / 2f;
            // Pads 10 pixels on each side with a minimum of 44 per axis; a 10×30 projection
            // becomes 44×50.
            var size = Vector2.Max(max - min + Vector2.one * 20f, Vector2.one * 44f);
            return new Rect(center - size / 2f, size);
        }

        public static GatherPile Pick(Camera camera, Vector2 screenPosition, IEnumerable<GatherPile> piles)
        {
            if (camera == null) return null;
            // The cursor is flipped the same way as the projected points so both use GUI
            // coordinates.
            var cursor = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            GatherPile selected = null;
            var bestScore = float.PositiveInfinity;
            foreach (var pile in piles)
            {
                if (pile == null || !pile.gameObject.activeInHierarchy || pile.CollectionPending) continue;
                var distance = Vector3.Distance(camera.transform.position, pile.transform.position);
                if (distance > 45f) continue;
                bool iconShown = pile.TryIconRect(camera, out var iconRect);
                // Widens the icon by 9 pixels on each side to make it easier to hit.
                iconRect = new Rect(iconRect.x - 9, iconRect.y - 9, iconRect.width + 18, iconRect.height + 18);
                bool icon = iconShown && iconRect.Contains(cursor);
                var anchor = pile.ClickBounds;
                var bounds = ProjectBounds(camera, anchor);
                // An icon hit skips both the bounds test and the line-of-sight test.
                if (!icon && (!bounds.Contains(cursor) || !Visible(camera, anchor.center, pile))) continue;
                // The -10000 makes any icon hit beat any bounds hit. Within a group, the score is
                // squared pixel distance plus camera distance; an icon 5 pixels off at 10 units
                // scores -10000 + 25 + 10 = -9965.
                float score = (icon ? -10000f : 0f) + (cursor - (icon ? iconRect.center : bounds.center)).sqrMagnitude + distance;
                if (score < bestScore) { bestScore = score; selected = pile; }
            }
            return selected;
        }
    }
}
