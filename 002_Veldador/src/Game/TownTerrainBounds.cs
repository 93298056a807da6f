/*
 * Tests whether a point's X and Z fall inside the footprint of any terrain in a scene, ignoring
 * height. Terrains without data and non-finite coordinates are rejected. ContainsBrowser negates X
 * before the same test.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    // Bounds are world coordinates anchored to terrain placement.
    public static class TownTerrainBounds
    {
        public static Rect World(Terrain terrain)
        {
            Vector3 origin = terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            return new Rect(origin.x, origin.z, size.x, size.z);
        }

        public static bool Contains(Scene scene, Vector3 point)
        {
            if (!Finite(point.x) || !Finite(point.z)) return false;
            foreach (var terrain in scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<Terrain>()))
            {
                if (terrain.terrainData == null) continue;
                var bounds = World(terrain);
                // The edges are inclusive.
                if (point.x >= bounds.xMin && point.x <= bounds.xMax && point.z >= bounds.yMin && point.z <= bounds.yMax) return true;
            }
            return false;
        }

        /// <summary>
        /// The double values are checked before being cast to float.
        /// </summary>
        public static bool ContainsBrowser(Scene scene, double x, double z) => Finite(x) && Finite(z) && Contains(scene, new Vector3(-(float)x, 0f, (float)z));

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
