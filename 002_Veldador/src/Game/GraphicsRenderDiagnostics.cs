/*
 * Records the far clip and fog settings seen as the gameplay camera begins rendering. It samples
 * at most once per second of unscaled time, and only while a graphics test or NPC comparison is
 * running. Snapshot combines that stored line with the current gameplay camera, the world fog and
 * every active camera's far clip and target, and builds the text for a diagnostics report.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game
{
    /// <summary>Captures the state used by the gameplay camera during its last rendering pass.</summary>
    public static class GraphicsRenderDiagnostics
    {
        /// <summary>
        /// This is unscaled time, so pausing or changing the time scale does not slow sampling.
        /// </summary>
        private static float nextCapture;
        private static string atRender = "Gameplay-camera render state: not sampled yet.";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Removing the handler first stops a repeated Install from adding it twice.
            RenderPipelineManager.beginCameraRendering -= Capture;
            RenderPipelineManager.beginCameraRendering += Capture;
        }

        private static void Capture(ScriptableRenderContext context, Camera camera)
        {
            // The condition reads as (neither run is active) or (still inside the one-second
            // wait).
            if (!GraphicsDiagnostics.Running && !GraphicsNpcComparison.Running || Time.unscaledTime < nextCapture) { return; }
            var rig = GameFlow.Current?.cameraRig;
            // The event fires for every rendering camera, so only the camera on the gameplay rig
            // is sampled.
            if (rig == null || camera != rig.GetComponent<Camera>()) { return; }
            nextCapture = Time.unscaledTime + 1f;
            atRender = $"At gameplay-camera render: {camera.name}; far {camera.farClipPlane:F1} m; fog {RenderSettings.fog} {RenderSettings.fogMode}, {RenderSettings.fogStartDistance:F1}–{RenderSettings.fogEndDistance:F1} m.";
        }

        public static string Snapshot()
        {
            var text = new StringBuilder();
            text.AppendLine(atRender);
            var rig = GameFlow.Current;
            var gameplayCamera = rig?.cameraRig != null ? rig.cameraRig.GetComponent<Camera>() : null;
            text.AppendLine(gameplayCamera == null ? "Gameplay camera: unavailable." : $"Gameplay camera: {gameplayCamera.name}; enabled {gameplayCamera.isActiveAndEnabled}; far clip {gameplayCamera.farClipPlane:F1} m.");
            text.AppendLine($"World fog: enabled {RenderSettings.fog}; mode {RenderSettings.fogMode}; start {RenderSettings.fogStartDistance:F1} m; end {RenderSettings.fogEndDistance:F1} m.");
            foreach (var camera in Camera.allCameras)
            {
                // The target shows "screen" when the camera has no render texture; otherwise it
                // shows the texture size, such as 1920x1080.
                text.AppendLine($"Rendering camera: {camera.name}; scene {camera.gameObject.scene.name}; far {camera.farClipPlane:F1}; target {(camera.targetTexture == null ? "screen" : camera.targetTexture.width + "x" + camera.targetTexture.height)}.");
            }
            return text.ToString();
        }
    }
}
