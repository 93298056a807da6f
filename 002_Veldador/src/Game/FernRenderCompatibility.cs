/*
 * Adds a DisallowGPUDrivenRendering component, found by reflection, to the renderers of meshes
 * named "Fern_…" in every loaded scene, both at startup and on each later scene load.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Veldador.Game {
    public static class FernRenderCompatibility {
        /// <summary>
        /// Passing true makes GetType throw when the type cannot be found, so any use of this class
        /// then fails.
        /// </summary>
        static readonly System.Type CompatibilityType = System.Type.GetType(
            "UnityEngine.Rendering.DisallowGPUDrivenRendering, Unity.RenderPipelines.GPUDriven.Runtime", true);

        /// <summary>
        /// Runs before scene loading and removes the handler, so a play session without a domain
        /// reload does not subscribe twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() {
            SceneManager.sceneLoaded -= SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() {
            SceneManager.sceneLoaded += SceneLoaded;
            // Scenes that were already open before the handler was added are processed here.
            for (int i = 0; i < SceneManager.sceneCount; i++) Apply(SceneManager.GetSceneAt(i));
        }

        static void SceneLoaded(Scene scene, LoadSceneMode mode) => Apply(scene);

        public static int Apply(Scene scene) {
            int count = 0;
            if (!scene.isLoaded) return count;
            foreach (var root in scene.GetRootGameObjects()) {
                // Passing true includes inactive objects.
                foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true)) {
                    var mesh = filter.sharedMesh;
                    if (mesh == null || !mesh.name.StartsWith("Fern_")) continue;
                    if (!filter.TryGetComponent(out MeshRenderer renderer)) continue;
                    // Renderers that already have the component are skipped, so repeated calls add
                    // no duplicates and count includes only new additions.
                    if (renderer.GetComponent(CompatibilityType) != null) continue;
                    renderer.gameObject.AddComponent(CompatibilityType);
                    count++;
                }
            }
            return count;
        }
    }
}
