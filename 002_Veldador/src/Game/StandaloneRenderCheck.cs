/*
 * Runs only when the player is launched with -veldador-render-check. After the first scene loads,
 * it hides that scene and spawns a component whose Start coroutine renders one model into PNG
 * files. The model is a terrain tree prefab under -tree-render-check, otherwise the cat from
 * KeeperModels.Load. Copies of its materials are drawn first with the glTF shader and then with
 * the matte shader through an off-screen camera. The run quits with 0 on success and with 2 on any
 * logged exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Veldador.Game {
 // Command-line check: renders a model with its original and matte shaders
 // into PNG files, then quits.
 public sealed class StandaloneRenderCheck : MonoBehaviour {
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void Register() {
   if (!Environment.GetCommandLineArgs().Contains("-veldador-render-check")) return;
   UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
  }

  static void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) {
   // Unsubscribing at once makes the check start after the first scene load only.
   UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
   // This turns the throw in the capture loop, or any other logged exception, into exit code 2.
   Application.logMessageReceived += (_, _, type) => { if (type == LogType.Exception) Application.Quit(2); };
   // Verification owns the camera and model, so the loaded scene's roots
   // are switched off.
   foreach (var root in scene.GetRootGameObjects()) root.SetActive(false);
   new GameObject("Standalone rendering verification").AddComponent<StandaloneRenderCheck>();
  }

   System.Collections.IEnumerator Start() {
   var matte = FindAnyObjectByType<WorldMatteMaterials>();
   if (matte != null) matte.enabled = false;
   bool tree = Environment.GetCommandLineArgs().Contains("-tree-render-check");
   // Tree runs write to their own folder, so the two modes do not overwrite each other's images.
   var dir = Path.Combine(Application.persistentDataPath, tree ? "RenderingCheck-tree" : "RenderingCheck");
   Directory.CreateDirectory(dir);
   var original = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
   // Instantiating gives a copy, and assigning it to QualitySettings makes that copy the active
   // pipeline without changing the asset itself.
   var pipeline = Object.Instantiate(original);
   // These switches apply only to the temporary copy of the pipeline asset.
   if (Environment.GetCommandLineArgs().Contains("-no-srp-batch-check")) pipeline.useSRPBatcher = false;
   if (Environment.GetCommandLineArgs().Contains("-compat-render-check")) pipeline.gpuResidentDrawerMode = UnityEngine.Rendering.GPUResidentDrawerMode.Disabled;
   QualitySettings.renderPipeline = pipeline;
   // FindObjectsInactive.Include is needed because the scene roots were just deactivated. First
   // throws when no prototype name contains tree, which ends the run with code 2.
   var model = Object.Instantiate(tree
    ? Object.FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None).SelectMany(t => t.terrainData.treePrototypes).Select(p => p.prefab).First(p => p != null && p.name.IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0)
    : KeeperModels.Load().cat);
   model.transform.position = Vector3.zero;
   var renderers = model.GetComponentsInChildren<Renderer>();
   // Never write to the imported materials, which may be shared with the
   // real assets.
   foreach (var renderer in renderers) renderer.sharedMaterials = renderer.sharedMaterials.Select(m => new Material(m)).ToArray();
   var materials = renderers.SelectMany(r => r.sharedMaterials).Distinct().ToArray();
   foreach (var material in materials) material.shader = Shader.Find("Shader Graphs/glTF-pbrMetallicRoughness");
   var lightObj = new GameObject("Review light");
   var light = lightObj.AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 1.4f; light.transform.rotation = Quaternion.Euler(35, -30, 0);
   RenderSettings.ambientLight = Color.gray;
   var view = new GameObject("Review camera"); var camera = view.AddComponent<Camera>(); camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new(.12f, .15f, .18f); camera.nearClipPlane = .01f;
   // Bounds start from the first renderer and grow to cover the rest, so a model with no renderers
   // fails here.
   var bounds = renderers[0].bounds; foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
   // The camera sits along (1, .25, -2) at 1.3 times the bounds diagonal, with a minimum of .25: a
   // diagonal of 2 puts it 2.6 units from the center.
   camera.transform.position = bounds.center + new Vector3(1, .25f, -2).normalized * Mathf.Max(.25f, bounds.size.magnitude * 1.3f);
   camera.transform.LookAt(bounds.center);
    var target = new RenderTexture(512, 512, 24); target.Create(); camera.targetTexture = target;
    foreach (var material in materials) Debug.Log("Render-check material " + material.name + ": texture " + material.mainTexture?.name + "; color " + material.color);
    foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>())
     Debug.Log("Render-check mesh " + skinned.sharedMesh.name + ": " + string.Join(",", skinned.sharedMesh.GetVertexAttributes().Select(attribute => attribute.ToString())));
    // The first material's texture is blitted into a temporary render texture so its pixels can be
    // read back and saved as coat.png.
    var coatTexture = materials[0].mainTexture;
    var coatTarget = RenderTexture.GetTemporary(512, 512);
    Graphics.Blit(coatTexture, coatTarget);
    RenderTexture.active = coatTarget;
    var coat = new Texture2D(512, 512, TextureFormat.RGB24, false); coat.ReadPixels(new(0, 0, 512, 512), 0, 0); coat.Apply();
    File.WriteAllBytes(Path.Combine(dir, "coat.png"), coat.EncodeToPNG()); Object.Destroy(coat);
    RenderTexture.active = null; RenderTexture.ReleaseTemporary(coatTarget);
    // Wait for a crisp frame and read the target—not the desktop window—so
    // the review cannot capture a transient load/drag frame over the model.
    for (int phase = 0; phase < 2; phase++) {
     // Phase 0 keeps the glTF shader set above; phase 1 switches every copied material to the
     // matte shader before rendering again.
     if (phase == 1) foreach (var material in materials) { material.shader = Resources.Load<Shader>("WorldMatte/MatteGltf"); WorldMattePolicy.Apply(material, false); }
     for (int frame = 0; frame < 8; frame++) yield return null;
     yield return new WaitForEndOfFrame();
     camera.Render();
     // Never scan pre-render desktop pixels: they can be the previously
     // presented title scene and contain no model content.
     var priorTarget = RenderTexture.active; RenderTexture.active = target;
     var capture = new Texture2D(512, 512, TextureFormat.RGB24, false); capture.ReadPixels(new(0, 0, 512, 512), 0, 0); capture.Apply();
     // A capture with fewer than 17 distinct colors, such as plain background in a single color,
     // counts as a failed render.
     if (capture.GetPixels32().Distinct().Take(17).Count() < 17) throw new InvalidOperationException("Rendering check has no usable model pixels.");
     File.WriteAllBytes(Path.Combine(dir, phase == 0 ? "original.png" : "matte.png"), capture.EncodeToPNG()); RenderTexture.active = priorTarget; Object.Destroy(capture);
    }
    // result.txt is written only after both images succeed.
    File.WriteAllText(Path.Combine(dir, "result.txt"), "Completed " + Application.version + "; GPU " + SystemInfo.graphicsDeviceName + "; drawer " + pipeline.gpuResidentDrawerMode);
   Debug.Log("STANDALONE RENDER CHECK COMPLETE: " + dir);
   Application.Quit(0);
  }
 }
}
