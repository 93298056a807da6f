/*
 * Builds and caches a copy of a body mesh with the triangles lying wholly below a boot set's lower
 * strap top removed. It also defines the boot set asset that supplies those tops and the
 * mesh-to-character matrix.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Hides only body triangles below a saved boot pair's lower strap top.</summary>
    internal static class BootBodyMask
    {
        /// <summary>
        /// Keyed by source mesh and boot set, so each pair is built once while its copy lives.
        /// </summary>
        private static readonly Dictionary<(Mesh, BuckledBootSet), Mesh> cache = new();

        public static Mesh Get(SkinnedMeshRenderer body, BuckledBootSet set)
        {
            Mesh source = body.sharedMesh;
            var key = (source, set);
            // The truthiness check rebuilds a copy that Unity has since destroyed.
            if (cache.TryGetValue(key, out Mesh masked) && masked) return masked;

            // Mask vertices against the boot tops after the set's mesh-to-character transform.
            Matrix4x4 toBody = set.meshToCharacter;
            var vertices = source.vertices;
            var cover = new bool[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var p = toBody.MultiplyPoint3x4(vertices[i]);
                // The cut uses the lower of the two tops minus 0.018: tops of 0.30 and 0.32 mark
                // vertices below 0.282.
                cover[i] = p.y < Mathf.Min(set.leftTop, set.rightTop) - 0.018f;
            }

            masked = Object.Instantiate(source);
            masked.name = source.name + " (under buckled boots)";
            for (int sub = 0; sub < source.subMeshCount; sub++)
            {
                var triangles = source.GetTriangles(sub);
                var kept = new List<int>(triangles.Length);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // A triangle is dropped only when all three corners are covered, so triangles
                    // straddling the line remain.
                    if (cover[triangles[i]] && cover[triangles[i + 1]] && cover[triangles[i + 2]])
                        continue; // These stay hidden by the boots.
                    kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]);
                }
                masked.SetTriangles(kept, sub, false);
            }
            // Bounds are copied rather than recalculated, matching the false passed to
            // SetTriangles.
            masked.bounds = source.bounds;
            cache[key] = masked;
            return masked;
        }
    }

    /// <summary>Immutable, inspected ankle boundaries for one generated boot pair.</summary>
    public sealed class BuckledBootSet : ScriptableObject
    {
        public GameObject prefab;
        public float leftTop;
        public float rightTop;
        public Matrix4x4 meshToCharacter = Matrix4x4.identity;
    }
}
