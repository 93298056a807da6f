/*
 * Temporarily swaps the world scene's directional light to a fixed warm daylight setting while
 * this camera renders, then puts back the light's own color, intensity and rotation. The
 * pipeline's begin and end camera callbacks drive the swap, and Prepare with Restore lets a caller
 * wrap a manual render the same way.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>Uses the already-resident sun for the capture frame, then restores it before gameplay renders.</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class MinimapDaylight : MonoBehaviour
    {
        Camera view;
        Light sun;
        /// <summary>
        /// Raw handle of the scene last searched for a sun; MaxValue means no search has run yet,
        /// so the first render always searches.
        /// </summary>
        ulong searchedScene = ulong.MaxValue;
        /// <summary>
        /// True between saving and restoring the sun, so a second Begin cannot overwrite the saved
        /// values with the daylight ones.
        /// </summary>
        bool rendering;
        Color color;
        float intensity;
        Quaternion rotation;
        void OnEnable()
        {
            view = GetComponent<Camera>();
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }
        void Begin(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view || rendering) return;
            // Lights are looked up in the map camera's world scene when that component exists,
            // otherwise in this object's own scene.
            Scene scene = GetComponent<FilteredMapCamera>()?.WorldScene ?? gameObject.scene;
            ulong handle = scene.handle.GetRawData();
            if (searchedScene != handle)
            {
                searchedScene = handle; sun = null;
                foreach (Light candidate in Object.FindObjectsByType<Light>())
                    if (candidate.type == LightType.Directional && candidate.enabled && candidate.gameObject.scene == scene) { sun = candidate; break; }
            }
            // With no enabled directional light in that scene nothing is changed and rendering
            // stays false.
            if (sun == null) return;
            color = sun.color; intensity = sun.intensity; rotation = sun.transform.rotation; rendering = true;
            sun.color = new Color(1f, 0.93f, 0.81f); sun.intensity = 2.35f;
            sun.transform.rotation = Quaternion.LookRotation(-new Vector3(0.45f, 0.5f, -0.82f));
        }
        void End(ScriptableRenderContext context, Camera camera) { if (camera == view) Restore(); }
        /// <summary>
        /// Restore does nothing unless a swap is active, so calling it after a skipped Begin is
        /// harmless.
        /// </summary>
        internal void Prepare() => Begin(default, view);
        internal void Restore()
        {
            if (!rendering) return;
            if (sun != null) { sun.color = color; sun.intensity = intensity; sun.transform.rotation = rotation; }
            rendering = false;
        }
        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Begin; RenderPipelineManager.endCameraRendering -= End; Restore();
            // Forces a fresh sun search after the component is enabled again.
            searchedScene = ulong.MaxValue;
        }
    }
}
