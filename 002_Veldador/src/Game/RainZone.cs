using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>
    /// A scene's own light rain area, used where no published catalog owns the scene. The area is
    /// a rectangle of size around this object, or the outline of three or more local corners.
    /// Higher priority wins where zones overlap.
    /// </summary>
    [AddComponentMenu("Veldador/Rain zone")]
    public sealed class RainZone : MonoBehaviour
    {
        static readonly List<RainZone> enabledZones = new List<RainZone>();
        [Tooltip("Higher priority wins where zones overlap.")]
        public int priority;
        [Tooltip("Chance of light rain in each weather spell.")]
        [Range(0f, 1f)] public float probability = 0.3f;
        [Range(0f, 1f)] public float rainIntensity = 0.2f;
        [Range(0f, 1f)] public float rainHaze = 0.15f;
        [Tooltip("World X/Z dimensions in metres around this object. Rotation is ignored.")]
        public Vector2 size = new Vector2(60f, 60f);
        [Tooltip("Local outline corners. Three or more replace the rectangle.")]
        public Vector3[] boundary = Array.Empty<Vector3>();

        void OnEnable() => enabledZones.Add(this);
        void OnDisable() => enabledZones.Remove(this);

        public bool Contains(Vector3 point)
        {
            if (boundary != null && boundary.Length >= 3)
                return RegionOutlineGeometry.Distance(transform, boundary, point) < 0.001f;
            Vector3 offset = point - transform.position;
            return Mathf.Abs(offset.x) <= Mathf.Abs(size.x) / 2f && Mathf.Abs(offset.z) <= Mathf.Abs(size.y) / 2f;
        }

        /// <summary>The highest-priority enabled zone of the scene that holds the position, or null.</summary>
        public static RainZone At(Scene scene, Vector3 position)
        {
            RainZone found = null;
            foreach (RainZone zone in enabledZones)
                if (zone.gameObject.scene == scene && (found == null || zone.priority > found.priority) && zone.Contains(position))
                    found = zone;
            return found;
        }

        /// <summary>
        /// 1 while it rains at the position and 0 while it is dry. The zone there is the published
        /// catalog's when the catalog owns the scene, otherwise the scene's own; no zone means dry.
        /// Town time is cut into weather spells of the settings' length (20 minutes without
        /// settings), and each spell rains with the zone's probability. The roll hashes the zone's
        /// forecast key with the spell number, so every client on the same clock sees the same
        /// weather.
        /// </summary>
        public static float Strength(Scene scene, Vector3 position, double now, RainSettings settings, RainCatalog catalog)
        {
            string key; float probability;
            if (catalog != null && catalog.OwnsScene(scene.name))
            {
                RainCatalogZone published = catalog.At(scene.name, position);
                if (published == null) return 0f;
                key = published.Key; probability = published.Probability;
            }
            else
            {
                RainZone zone = At(scene, position);
                if (zone == null) return 0f;
                key = scene.name + "/" + zone.name; probability = zone.probability;
            }
            // TownClock.Now counts milliseconds.
            long spell = (long)Math.Floor(now / (60000.0 * Mathf.Max(1f, settings != null ? settings.spellMinutes : 20f)));
            unchecked
            {
                // FNV-1a over the key and the spell number's eight bytes.
                uint hash = 2166136261u;
                foreach (char character in key) hash = (hash ^ character) * 16777619u;
                for (int shift = 0; shift < 64; shift += 8) hash = (hash ^ (byte)(spell >> shift)) * 16777619u;
                return hash / 4294967296.0 < probability ? 1f : 0f;
            }
        }
    }
}
