/*
 * When the command line holds "-bat-map-review", replaces the first loaded scene with an offscreen
 * test of the bat LOD meshes and the flat map code. Loaded hides the scene and spawns one
 * BatMapRuntimeReview, whose Start coroutine builds a camera, a disabled map projection camera, a
 * light and a bat. The coroutine renders each of three LOD levels and a map crop to PNG files,
 * then writes result.txt and quits. Update and OnGUI run alongside it, moving the projection and
 * checking that map preparation and drawing leave RenderTexture.active unchanged. The coroutine
 * reads their counters before passing.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Veldador.Game {
    /// <summary>Builds the real bat LOD hierarchy and map code in an otherwise empty scene.</summary>
    public sealed class BatMapRuntimeReview : MonoBehaviour {
        /// <summary>
        /// Runs before any scene loads, and the argument check leaves normal launches untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install() {
            if (!System.Environment.GetCommandLineArgs().Contains("-bat-map-review")) return;
            SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(Scene scene, LoadSceneMode mode) {
            // Unsubscribing first means only the first loaded scene is replaced.
            SceneManager.sceneLoaded -= Loaded;
            // Any logged exception, including the InvalidOperationException thrown by the checks
            // below, ends the process with exit code 2.
            Application.logMessageReceived += delegate(string _, string _, LogType type) {
                if (type == LogType.Exception) Application.Quit(2);
            };
            // Hides every root object of the loaded scene so only objects made by the review
            // render.
            foreach (GameObject root in scene.GetRootGameObjects()) root.SetActive(false);
            new GameObject("Bat and flat map offline review").AddComponent<BatMapRuntimeReview>();
        }

        readonly FlatTownMap map = new FlatTownMap();
        WildlifeMotion motion;
        BatMeshLod lod;
        Camera projection;
        string output;
        int movingChecks, guiChecks;

        IEnumerator Start() {
            Application.runInBackground = true;
            output = Path.Combine(Application.persistentDataPath, "BatMapReview");
            Directory.CreateDirectory(output);
            // The RUNNING marker stays in result.txt unless the run reaches the final write, which
            // overwrites it.
            File.WriteAllText(Path.Combine(output, "result.txt"), "RUNNING " + Application.version);
            UniversalRenderPipelineAsset pipeline = Instantiate(UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset);
            QualitySettings.renderPipeline = pipeline;
            Debug.Log("Bat review pipeline: " + ((Object)pipeline).name);
            Camera camera = new GameObject("Review main camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.08f, .12f, .15f);
            camera.transform.position = new Vector3(-1.2f, .4f, -3);
            camera.transform.LookAt(new Vector3(-1.2f, 0, 0));
            camera.orthographic = true; camera.orthographicSize = 1.4f;
            // The main camera draws only into this 512x512 target with a 24-bit depth buffer, so
            // captures read the texture and not the screen.
            RenderTexture target = new RenderTexture(512, 512, 24); target.Create(); camera.targetTexture = target;
            projection = new GameObject("Disabled map projection").AddComponent<Camera>();
            // Disabled and with an empty culling mask, this camera never renders, and the map code
            // uses only its transform and size. The LOD lines record that it stayed disabled.
            projection.enabled = false; projection.cullingMask = 0; projection.orthographic = true;
            projection.orthographicSize = 100; projection.aspect = 1;
            // Pitch 90 points the camera straight down at the map area.
            projection.transform.SetPositionAndRotation(new Vector3(170, 600, 20), Quaternion.Euler(90, 180, 0));
            Light light = new GameObject("Review light").AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 2;
            light.transform.rotation = Quaternion.Euler(30, -30, 0);
            RenderSettings.ambientLight = Color.gray; RenderSettings.fog = false;
            motion = new GameObject("Review bat").AddComponent<WildlifeMotion>();
            motion.Initialize("bat", 1, false); motion.transform.position = new Vector3(-1.2f, 0, 0);
            lod = motion.GetComponentInChildren<BatMeshLod>();
            // Disabling the component stops its distance-based Update, so the levels set below are
            // not overridden.
            lod.enabled = false;
            yield return new WaitForSeconds(1);
            var lines = new System.Collections.Generic.List<string>();
            for (int level = 0; level < 3; level++) {
                lod.SetLevel(level);
                yield return new WaitForSeconds(.5f);
                yield return new WaitForEndOfFrame();
                camera.Render();
                // Counts triangles as index count / 3 per submesh, summed over all skinned
                // renderers. For example, submeshes with 300, 600 and 90 indices give 100 + 200 +
                // 30 = 330.
                long triangles = lod.GetComponentsInChildren<SkinnedMeshRenderer>().Sum(r => System.Linq.Enumerable.Range(0, r.sharedMesh.subMeshCount).Sum(i => (long)r.sharedMesh.GetIndexCount(i) / 3));
                lines.Add(string.Format("LOD{0}: {1} triangles; rendering cameras: {2}; map enabled: {3}", level, triangles, Camera.allCamerasCount, projection.enabled));
                // An image needs at least 17 distinct colours to pass.
                Capture(target, "lod" + level, 17);
            }
            FlatMapData data = Resources.Load<FlatMapData>("Hud/FlatMap/Overview");
            RenderTexture crop = new RenderTexture(512, 512, 0);
            var uv = FlatTownMap.Uv(data.bounds, projection.transform.position, projection.orthographicSize, 1);
            // Scale uv.size and offset uv.position copy only the projected window of the map
            // texture. The previous active target is restored afterwards.
            RenderTexture previous = RenderTexture.active; Graphics.Blit(data.texture, crop, uv.size, uv.position); RenderTexture.active = previous;
            Capture(crop, "map-crop", 3);
            // Requires at least 10 Update refreshes and 1 HUD repaint to have happened during the
            // waits above.
            if (movingChecks < 10 || guiChecks < 1) throw new System.InvalidOperationException("Movement/HUD test did not execute");
            lines.Add(string.Format("PASS: {0} moving map refreshes and {1} HUD draws preserved render target", movingChecks, guiChecks));
            lines.Add("PASS: nonblank offscreen bat and map captures; " + Application.version);
            yield return new WaitForSeconds(.5f);
            File.WriteAllLines(Path.Combine(output, "result.txt"), lines);
            Application.Quit();
        }

        /// <summary>
        /// ReadPixels reads from RenderTexture.active, so the target is made active and then
        /// restored. The PNG is written before the colour check, so a failing image is still saved.
        /// Take stops the distinct-colour scan once enough colours are found.
        /// </summary>
        void Capture(RenderTexture target, string name, int minimumColors) {
            RenderTexture previous = RenderTexture.active; RenderTexture.active = target;
            Texture2D pixels = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); pixels.Apply(); RenderTexture.active = previous;
            File.WriteAllBytes(Path.Combine(output, name + ".png"), pixels.EncodeToPNG());
            if (pixels.GetPixels32().Distinct().Take(minimumColors).Count() < minimumColors) throw new System.InvalidOperationException("No usable pixels in " + name);
            Object.Destroy(pixels);
        }

        void Update() {
            if (motion) motion.Animate(Time.deltaTime, true, false, 1, "walk");
            if (projection) {
                // Moves 0.15 units per frame along x, so each Prepare call sees a new position.
                projection.transform.position += Vector3.right * .15f;
                RenderTexture before = RenderTexture.active;
                map.Prepare(projection);
                if (RenderTexture.active != before) throw new System.InvalidOperationException("Movement changed HUD render target");
                movingChecks++;
            }
        }

        void OnGUI() {
            if (!projection) return;
            // On a 1920x1080 screen the size is min(1000, 768) = 768, and the map rect starts at x
            // = 1920 - 768 - 30 = 1122.
            float size = Mathf.Min(Screen.height - 80, Screen.width * .4f);
            RenderTexture before = RenderTexture.active;
            map.Draw(new Rect(Screen.width - size - 30, 40, size, size), projection, true);
            if (RenderTexture.active != before) throw new System.InvalidOperationException("HUD drawing changed render target");
            // OnGUI runs once per GUI event, so only Repaint events are counted.
            if (Event.current.type == EventType.Repaint) guiChecks++;
            GUI.Label(new Rect(30, 20, 550, 30), "Offline bat LOD / flat minimap review — no account loaded");
        }

        void OnDestroy() { map.Dispose(); }
    }
}
