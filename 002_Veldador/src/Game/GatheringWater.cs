/*
 * Finds water meshes in a scene and reports the water surface height at a horizontal position. The
 * constructor collects active mesh renderers that count as water by layer, shader name, tag or a
 * set of object names on the object or its parents. Each height query skips surfaces that are
 * destroyed, hidden or outside the point's XZ bounds, and raycasts down against a hidden mesh
 * collider that is created lazily for the surface. Dispose destroys those colliders and empties
 * the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary> Water surfaces found by layer, shader, tag or name, queried through on-demand mesh colliders. </summary>
    public sealed class GatheringWater : IDisposable
    {
        /// <summary>
        /// probe stays null until a query first reaches this surface.
        /// </summary>
        private sealed class Surface { public MeshFilter mesh; public Renderer renderer; public MeshCollider probe; }
        private readonly List<Surface> surfaces = new();

        /// <summary>
        /// Without a scene, only objects in the scene named "VeldadorTown" are scanned; inactive
        /// objects are skipped here and never added later.
        /// </summary>
        public GatheringWater(Scene? sampleScene = null)
        {
            foreach (MeshFilter mesh in UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude))
            {
                // With no scene given, objects are matched by the scene name alone.
                if (sampleScene.HasValue ? mesh.gameObject.scene != sampleScene.Value : mesh.gameObject.scene.name != "VeldadorTown") continue;
                if (mesh.sharedMesh == null) continue;
                Renderer r = mesh.GetComponent<Renderer>();
                if (r != null && IsWater(r)) surfaces.Add(new Surface { mesh = mesh, renderer = r });
            }
        }

        private static bool IsWater(Renderer renderer)
        {
            // NameToLayer returns -1 when no "Water" layer exists, and then this test never
            // matches.
            if (renderer.gameObject.layer == LayerMask.NameToLayer("Water")) return true;
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.shader != null && material.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Tags and names are checked on the renderer and on every parent up to the root.
            for (Transform transform = renderer.transform; transform != null; transform = transform.parent)
                if (string.Equals(transform.tag, "Water", StringComparison.OrdinalIgnoreCase) || transform.name == "Town - water" || transform.name == "fountain-water" || transform.name == "flowing-town-water") return true;
            return false;
        }
        /// <summary>
        /// A point counts as in water when it is below the surface or at most 0.15 above it.
        /// </summary>
        public bool Covers(Vector3 point) => TrySurfaceHeight(point, out float height) && point.y <= height + 0.15f;
        public bool TrySurfaceHeight(Vector3 point, out float height)
        {
            using var diagnostic = new GraphicsPathDiagnostics.Scope("Update/Water surface query (nested; includes physics sync)");
            height = float.NegativeInfinity;
            foreach (Surface surface in surfaces)
            {
                // These are checked on every query because surfaces can be destroyed or hidden
                // after the scan.
                if (surface.mesh == null || surface.renderer == null || !surface.renderer.enabled || !surface.mesh.gameObject.activeInHierarchy || surface.mesh.sharedMesh == null) continue;
                Bounds bounds = surface.renderer.bounds;
                // The check uses only XZ so that points above or below the bounds still get a
                // height.
                if (point.x < bounds.min.x || point.x > bounds.max.x || point.z < bounds.min.z || point.z > bounds.max.z) continue;
                if (surface.probe == null)
                {
                    // Layer 2 is Unity's built-in Ignore Raycast layer, so scene-wide casts skip
                    // the probe.
                    GameObject gameObject = new GameObject("Material water query") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
                    // The probe is parented with no offset so it follows the mesh transform, and
                    // it stays disabled between queries.
                    gameObject.transform.SetParent(surface.mesh.transform, false); surface.probe = gameObject.AddComponent<MeshCollider>(); surface.probe.enabled = false; surface.probe.sharedMesh = surface.mesh.sharedMesh;
                }
                MeshCollider collider = surface.probe; if (collider.sharedMesh != surface.mesh.sharedMesh) collider.sharedMesh = surface.mesh.sharedMesh;
                bool queriesHitBackfaces = Physics.queriesHitBackfaces;
                try
                {
                    collider.enabled = true;
                    // Physics.SyncTransforms runs after enabling so the probe's pose matches its
                    // transform before the cast.
                    Physics.SyncTransforms();
                    // Backface hits are allowed so one-sided water meshes are still found.
                    Physics.queriesHitBackfaces = true;
                    float castHeight = bounds.max.y + 1f;
                    // The ray starts 1 unit above the bounds and runs size.y + 2, ending 1 unit
                    // below them; the highest hit over all surfaces wins.
                    if (collider.Raycast(new Ray(new Vector3(point.x, castHeight, point.z), Vector3.down), out RaycastHit hit, bounds.size.y + 2)) height = Mathf.Max(height, hit.point.y);
                }
                finally { collider.enabled = false; Physics.queriesHitBackfaces = queriesHitBackfaces; }
            }
            // Returns false when no surface was hit.
            return !float.IsNegativeInfinity(height);
        }

        public void Dispose()
        {
            foreach (Surface surface in surfaces)
            {
                if (surface.probe == null) continue;
                surface.probe.enabled = false;
                // Outside play mode Destroy cannot be used, so DestroyImmediate is used instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(surface.probe.gameObject);
                else UnityEngine.Object.DestroyImmediate(surface.probe.gameObject);
            }
            // After clearing, TrySurfaceHeight finds no surfaces and reports no water.
            surfaces.Clear();
        }
    }
}
