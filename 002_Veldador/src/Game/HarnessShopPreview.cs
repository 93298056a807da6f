/*
 * Renders one companion wearing a dyed harness into a 320×280 render texture for the shop. The
 * stage sits far from the world on layer 30, and its disabled orthographic camera and point light
 * see only that layer. Refresh rebuilds the pet only when the companion kind changes and re-dyes
 * it otherwise, then submits a single URP render request. The skinned meshes are posed into
 * separate mesh copies, which ClearPet and Dispose must destroy along with the pet.
 */
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Veldador.Game
{
    /// <summary>Renders a companion wearing a dyed harness for the shop preview.</summary>
    public sealed class HarnessShopPreview
    {
        private readonly Camera camera;
        private readonly GameObject stage = new("Companion harness fitting");
        private readonly RenderTexture image = new(320, 280, 24);
        private GameObject pet;
        private Renderer leather;
        private string kind, dye;
        private int finish = -1;
        public RenderTexture Image => image;
        /// <summary>
        /// Posed mesh copies produced for the current pet, released together in ClearPet.
        /// </summary>
        private readonly System.Collections.Generic.List<Mesh> posedMeshes = new();

        /// <summary>
        /// Camera and light are children of the stage, so destroying the stage in Dispose removes
        /// them too. The camera stays disabled and renders only on request.
        /// </summary>
        public HarnessShopPreview()
        {
            stage.transform.position = new Vector3(8000, 2000, 8000);
            var camObj = new GameObject("Harness portrait camera"); camObj.transform.SetParent(stage.transform, false);
            camera = camObj.AddComponent<Camera>(); camera.enabled = false; camera.useOcclusionCulling = false;
            camObj.AddComponent<MinimapAtmosphere>();
            camera.orthographic = true; camera.nearClipPlane = .005f; camera.farClipPlane = 8;
            camera.cullingMask = 1 << 30; camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.066f, .105f, .116f); camera.targetTexture = image;
            var light = new GameObject("Harness portrait light").AddComponent<Light>();
            light.transform.SetParent(stage.transform, false); light.transform.localPosition = new Vector3(.5f, 1.1f, 1);
            light.type = LightType.Point; light.range = 3; light.intensity = 3; light.cullingMask = 1 << 30;
        }

        /// <summary>
        /// Returns early when kind, colour and opacity all match the last call. Any value other
        /// than "dog" loads the cat model.
        /// </summary>
        public void Refresh(string choice, string color, int opacity, JObject state)
        {
            if (kind == choice && dye == color && finish == opacity) return;
            if (kind != choice)
            {
                ClearPet(); var models = KeeperModels.Load();
                pet = Object.Instantiate(choice == "dog" ? models.dog : models.cat, stage.transform, false);
                foreach (var item in pet.GetComponentsInChildren<Transform>()) item.gameObject.layer = 30;
                var clip = choice == "dog" ? models.dogIdle : models.catIdle; if (clip) clip.SampleAnimation(pet, 0);
                // The companion's state is deep-cloned before the preview harness is written into
                // it, so the caller's JSON is left unchanged.
                var copy = (state?[choice]?.DeepClone() as JObject) ?? new JObject();
                copy["wornHarness"] = new JObject { ["color"] = color, ["opacity"] = opacity };
                CompanionAppearance.Apply(pet, choice, new JObject { [choice] = copy });
                var attack = default(Vector3); var guard = default(Vector3);
                foreach (var candidate in pet.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Each skinned renderer is replaced by a posed static copy on layer 30 that
                    // takes over the original's enabled state. The original is hidden so only the
                    // copy is drawn.
                    var renderer = PortraitFootwear.Pose(candidate, out var posed, out var holder);
                    posedMeshes.Add(posed);
                    if (renderer)
                    {
                        holder.layer = 30; renderer.enabled = candidate.enabled; candidate.enabled = false;
                        if (candidate.name == "HarnessAttack") attack = renderer.bounds.center;
                        if (candidate.name == "HarnessGuard") guard = renderer.bounds.center;
                        if (candidate.name == "HarnessLeather") leather = renderer;
                    }
                }
                // The horizontal direction from the guard part toward the attack part sets the
                // pet's facing for framing. The camera sits above, to the right and slightly
                // behind it.
                var forward = Vector3.ProjectOnPlane(attack - guard, Vector3.up).normalized;
                var right = Vector3.Cross(Vector3.up, forward);
                var subject = leather.bounds.center + Vector3.up * leather.bounds.extents.y * .5f;
                var size = Mathf.Max(.01f, leather.bounds.extents.magnitude);
                // The leather's bounding extents set the camera distance and zoom. For size 0.5
                // the distance is 2.5, the far clip 6 and the orthographic size 0.6.
                camera.transform.position = subject + (right * .75f + Vector3.up * 1.4f - forward * .5f).normalized * (size * 3 + 1);
                camera.transform.LookAt(subject, Vector3.up); camera.farClipPlane = size * 6 + 3; camera.aspect = (float)image.width / image.height; camera.orthographicSize = size * 1.2f;
                kind = choice;
            }
            PetHarnessLook.Dye(pet, leather, color, opacity); dye = color; finish = opacity;
            RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = image });
        }

        private void ClearPet()
        {
            if (pet) { pet.SetActive(false); Release(pet); }
            foreach (var item in posedMeshes) Release(item);
            posedMeshes.Clear();
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode, where Unity does not
        /// allow Destroy.
        /// </summary>
        private static void Release(Object item)
        {
            if (Application.isPlaying) Object.Destroy(item); else Object.DestroyImmediate(item);
        }

        /// <summary>
        /// Detaches the texture from the camera before releasing it, then destroys the stage with
        /// its camera and light.
        /// </summary>
        public void Dispose()
        {
            ClearPet(); camera.targetTexture = null; image.Release(); Release(image); Release(stage);
        }
    }
}
