/*
 * When the game starts with -mob-staging-review, takes over the first loaded scene and runs the
 * mob staging rule checks, gait scenarios and model checks, photographing posed rigs to PNG files.
 * Output goes to a MobStagingReview folder under persistent data: result.txt reads RUNNING, then
 * PASS with the model report or FAIL with the exception. The process exits with code 0 or 2 so a
 * script can read the outcome.
 */
using System; using System.IO; using System.Linq; using System.Reflection; using System.Collections;
using Veldador.Prototype; using Newtonsoft.Json.Linq; using UnityEngine; using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal; using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>Offline model review. It renders local fixtures only; no LAN, lobby, discovery, host-migration,
    /// network, or save commands are invoked.</summary>
    public sealed class MobStagingRuntimeReview : MonoBehaviour
    {
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Boot()
        {
            // Runs before any scene loads; without the flag nothing is subscribed and the game
            // starts normally.
            if (System.Environment.GetCommandLineArgs().Contains("-mob-staging-review"))
                SceneManager.sceneLoaded += Loaded;
        }
        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribes first so only the first scene load is taken over.
            SceneManager.sceneLoaded -= Loaded;
            // Every root of that scene is deactivated so its own objects are not drawn into the
            // captures.
            foreach (GameObject root in scene.GetRootGameObjects()) root.SetActive(false);
            new GameObject("Offline mob staging review").AddComponent<MobStagingRuntimeReview>();
        }
        string output; Camera view; RenderTexture target;
        IEnumerator Start()
        {
            Application.runInBackground = true;
            output = Path.Combine(Application.persistentDataPath, "MobStagingReview"); Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "result.txt"), "RUNNING " + Application.version);
            QualitySettings.renderPipeline = Instantiate(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset);
            // The camera stays disabled and renders only through explicit Render calls in Capture,
            // into the 384 by 384 texture.
            view = new GameObject("Review camera").AddComponent<Camera>(); view.enabled = false; view.tag = "MainCamera";
            view.orthographic = true; view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(.08f, .12f, .15f);
            var data = view.GetUniversalAdditionalCameraData(); data.renderPostProcessing = false; data.renderShadows = false;
            target = new RenderTexture(384, 384, 24); view.targetTexture = target;
            var light = new GameObject("Review sun").AddComponent<Light>();
            light.type = LightType.Directional; light.intensity = 2; light.transform.rotation = Quaternion.Euler(40, -30, 0);
            RenderSettings.sun = light; RenderSettings.ambientLight = Color.gray; RenderSettings.fog = false;
            yield return null;
            try
            {
                MobStagingScenarios.Rules();
                File.WriteAllText(Path.Combine(output, "gait.txt"), NpcGaitScenarios.Run((name, motion) => Capture(name, motion)));
                string models = MobStagingScenarios.Models(Capture);
                // Models captures a far and a combat shot for each of four species, which gives
                // the eight captures named in the PASS text.
                File.WriteAllText(Path.Combine(output, "result.txt"), "PASS " + Application.version + "\n" + models + "\nEight nonblank far/combat captures; no live multiplayer session was used.");
                Application.Quit(0);
            }
            catch (Exception exception) { File.WriteAllText(Path.Combine(output, "result.txt"), "FAIL: " + exception); Application.Quit(2); }
        }
        void Capture(string name, WildlifeMotion motion)
        {
            motion.Visual.GetComponent<SylelixMotion>()?.Recenter();
            var lod = motion.Visual.GetComponent<BatMeshLod>(); if (lod != null) { lod.enabled = false; lod.SetLevel(2); }
            Renderer[] renderers = motion.Visual.GetComponentsInChildren<Renderer>();
            Transform[] bones = motion.Visual.GetComponentsInChildren<SkinnedMeshRenderer>()
                .SelectMany(s => s.bones).Where(b => b != null).Distinct().ToArray();
            // Framing uses skinned bone positions when there are any, starting the box at the
            // first bone; rigs with no bones fall back to the first renderer's bounds.
            Bounds bounds = bones.Length > 0 ? new Bounds(bones[0].position, Vector3.zero) : renderers[0].bounds;
            foreach (Transform bone in bones) bounds.Encapsulate(bone.position);
            // Expand grows the size by 0.5, so each side gains 0.25.
            bounds.Expand(.5f);
            File.AppendAllText(Path.Combine(output, "framing.txt"), name + ": visual scale=" + motion.Visual.transform.lossyScale + " bounds=" + bounds + "\n");
            // Example: extents (0.4, 0.9, 0.6) give radius 1.2, and a name with neither "-front-"
            // nor "-side-" places the camera at center plus (-1.2, 0.24, -3.6), a raised
            // three-quarter view. Orthographic size equals the radius, so the half-height covers
            // the largest extent plus margin.
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z) + .3f;
            Vector3 direction = name.Contains("-front-") ? new Vector3(0, .1f * radius, radius * 3)
                : name.Contains("-side-") ? new Vector3(radius * 3, .1f * radius, 0) : new Vector3(-radius, .2f * radius, -radius * 3);
            view.transform.position = bounds.center + direction; view.transform.LookAt(bounds.center);
            view.orthographicSize = radius;
            // ReadPixels copies from whichever texture is active, so target is made active for the
            // read and the previous active texture is restored afterwards.
            RenderTexture previous = RenderTexture.active; view.Render();
            RenderTexture.active = target;
            var pixels = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); pixels.Apply();
            RenderTexture.active = previous;
            // A frame with fewer than 12 distinct colors counts as blank and fails the whole
            // review through the catch in Start.
            if (pixels.GetPixels32().Distinct().Take(12).Count() < 12) throw new Exception("Blank model capture: " + name);
            File.WriteAllBytes(Path.Combine(output, name + ".png"), pixels.EncodeToPNG());
            UnityEngine.Object.Destroy(pixels);
        }
    }
}
