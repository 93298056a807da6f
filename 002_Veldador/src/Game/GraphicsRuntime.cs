/*
 * Applies the saved graphics options to the running game and puts back the earlier engine values
 * when it is destroyed. Boot creates one persistent object after the first scene loads. Awake
 * records the starting quality settings, prepares the pipeline and subscribes to option changes
 * and scene loads. Each scene load registers newly found terrains and URP cameras with their own
 * starting values, and then Apply pushes the current options onto all of them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Veldador.Game
{
    public sealed class GraphicsRuntime : MonoBehaviour
    {
        /// <summary>
        /// Empty when the pipeline is ready; otherwise it holds a message that the settings panel
        /// shows.
        /// </summary>
        public static string Status { get; private set; } = "";
        private static GraphicsRuntime instance;
        private readonly GraphicsPipeline pipeline = new GraphicsPipeline();
        private int originalVsync, originalFps, originalTextures; private float originalLod;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Boot()
        {
            if (instance != null) { return; }
            var object_ = new GameObject("Local graphics preferences"); DontDestroyOnLoad(object_); object_.AddComponent<GraphicsRuntime>();
            object_.AddComponent<GraphicsDiagnostics>();
        }
        private void Awake()
        {
            instance = this;
            originalVsync = QualitySettings.vSyncCount; originalFps = Application.targetFrameRate; originalTextures = QualitySettings.globalTextureMipmapLimit; originalLod = QualitySettings.lodBias;
            // A failed pipeline setup is logged and shown through Status instead of ending Awake
            // early, so the quality, terrain and camera settings still apply.
            try { pipeline.Initialize(); Status = pipeline.Ready ? "" : "World resolution requires the URP renderer."; } catch (System.Exception exception) { Status = exception.Message; Debug.LogException(exception); }
            GraphicsPreferences.Changed += Apply; UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded; RefreshScene();
        }
        private void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) { RefreshScene(); }
        private void RefreshScene()
        {
            // ContainsKey keeps the first recorded values, so values already lowered by an earlier
            // Apply are never mistaken for the originals.
            foreach (var terrain in Terrain.activeTerrains) { if (!terrains.ContainsKey(terrain)) { terrains.Add(terrain, new TerrainView(terrain)); } }
            foreach (var data in Object.FindObjectsByType<UniversalAdditionalCameraData>(FindObjectsInactive.Include)) { if (!cameras.ContainsKey(data)) { cameras.Add(data, data.renderPostProcessing); } }
            Apply();
        }
        private void Apply()
        {
            var o = GraphicsPreferences.Current;
            // Vsync is switched off so that targetFrameRate takes effect; a frameLimit of -1
            // leaves the frame rate to the platform.
            QualitySettings.vSyncCount = 0; Application.targetFrameRate = o.frameLimit; QualitySettings.globalTextureMipmapLimit = o.textures; QualitySettings.lodBias = o.lod;
            pipeline.Apply(o);
            foreach (var pair in terrains) { if (pair.Key != null) { pair.Value.Apply(pair.Key, o); } }
            // Post effects stay on only for cameras that had them on at first, and only while
            // effects is enabled.
            foreach (var pair in cameras) { if (pair.Key != null) { pair.Key.renderPostProcessing = pair.Value && o.effects; } }
            // Any settings change stops a running performance test, because its samples would
            // otherwise mix two configurations.
            GraphicsDiagnostics.Cancel("Settings changed. Run a new test for comparable results.");
        }
        private void OnDestroy()
        {
            GraphicsPreferences.Changed -= Apply; UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            foreach (var pair in terrains) { if (pair.Key != null) { pair.Value.Restore(pair.Key); } }
            foreach (var pair in cameras) { if (pair.Key != null) { pair.Key.renderPostProcessing = pair.Value; } }
            pipeline.Dispose(); QualitySettings.vSyncCount = originalVsync; Application.targetFrameRate = originalFps; QualitySettings.globalTextureMipmapLimit = originalTextures; QualitySettings.lodBias = originalLod;
            if (instance == this) { instance = null; }
        }
        private readonly Dictionary<Terrain, TerrainView> terrains = new Dictionary<Terrain, TerrainView>();
        private readonly Dictionary<UniversalAdditionalCameraData, bool> cameras = new Dictionary<UniversalAdditionalCameraData, bool>();
        private struct TerrainView
        {
            public float density, details, trees, billboard, error;
            public TerrainView(Terrain t) { density=t.detailObjectDensity; details=t.detailObjectDistance; trees=t.treeDistance; billboard=t.treeBillboardDistance; error=t.heightmapPixelError; }
            /// <summary>
            /// Each cap is taken from the recorded value rather than the current one, so repeated
            /// Apply calls never compound. With a view distance of 80, detail and billboard
            /// distances are capped at 32 m. A lod below 1 raises the pixel error to at least 12, a
            /// lod below 2 raises it to at least 6, and a lod of 2 keeps the original.
            /// </summary>
            public void Apply(Terrain t, GraphicsOptions o) { t.detailObjectDensity=density*o.vegetation; t.detailObjectDistance=Mathf.Min(details,o.viewDistance*.4f); t.treeDistance=Mathf.Min(trees,o.viewDistance); t.treeBillboardDistance=Mathf.Min(billboard,o.viewDistance*.4f); t.heightmapPixelError=Mathf.Max(error,o.lod<1f?12f:o.lod<2f?6f:error); }
            public void Restore(Terrain t) { t.detailObjectDensity=density; t.detailObjectDistance=details; t.treeDistance=trees; t.treeBillboardDistance=billboard; t.heightmapPixelError=error; }
        }
    }
}
