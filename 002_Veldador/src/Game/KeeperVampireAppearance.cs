/*
 * Switches a Keeper body between its normal look and the turned-vampire look. IsTurned derives the
 * state from session JSON, and Apply does work only when that state differs from the current one.
 * The first turn runs Prepare, which attaches feature meshes under the head bone and collects the
 * skin materials to alter. Apply then scales the body, toggles the features, swaps or restores
 * shaders, and sets the pallor property. Dispose reverts the look and destroys the copies and
 * features it made.
 */
using System.Collections.Generic;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Turned-vampire body scale, features and skin materials for a Keeper body.</summary>
    public sealed class KeeperVampireAppearance : System.IDisposable
    {
        readonly GameObject body;
        readonly bool female;
        readonly Vector3 originalScale;
        readonly int layer;
        readonly bool shadows;
        /// <summary>
        /// Instantiated lazily by Prepare; stays null for native bodies.
        /// </summary>
        GameObject features;
        /// <summary>
        /// Shared materials edited in place, so every renderer using them changes too.
        /// </summary>
        readonly List<Material> surfaces = new List<Material>();
        /// <summary>
        /// Maps each swapped material to a copy of its original, used to rebuild the skin shader or
        /// restore the material.
        /// </summary>
        readonly Dictionary<Material, Material> restored = new Dictionary<Material, Material>();
        bool active;
        bool prepared;

        public KeeperVampireAppearance(GameObject body, bool female, int layer, bool shadows)
        {
            this.body = body;
            this.female = female;
            this.layer = layer;
            this.shadows = shadows;
            // Captured once; later scaling always multiplies this value, so repeated Apply calls
            // do not compound.
            originalScale = body.transform.localScale;
        }

        public static bool IsTurned(JObject state)
        {
            // When the allegiance record exists, only the bat unlock counts and the legacy
            // keeperVampire flag is ignored. Otherwise a true boolean flag turns the body.
            return state?["keeperAllegiance"] != null
                ? KeeperTravelForm.Unlock(state) == "bat"
                : state != null && state["keeperVampire"]?.Type == JTokenType.Boolean && (bool)state["keeperVampire"];
        }

        public void Apply(JObject state)
        {
            bool turned = IsTurned(state);
            if (turned == active) { return; }
            if (turned && !prepared) { Prepare(); }
            // Example: a female body scales by 1.15; a male body by 1.15 / 1.1, about 1.045.
            body.transform.localScale = originalScale * (turned ? 1.15f / (female ? 1f : 1.1f) : 1f);
            if (features != null) { features.SetActive(turned); }
            foreach (Material material in surfaces)
            {
                if (material == null) { continue; }
                // Only materials with a saved copy change shader. The others get just the pallor
                // property below.
                if (restored.TryGetValue(material, out Material original))
                {
                    if (turned) { PrepareSkin(material, original); }
                    else
                    {
                        // Restoring sets the shader first, then copies every property back from
                        // the untouched copy.
                        material.shader = original.shader;
                        material.CopyPropertiesFromMaterial(original);
                    }
                }
                // The pallor value and keyword apply to any collected material whose shader
                // exposes it.
                if (material.HasProperty("_VampirePallor"))
                {
                    material.SetFloat("_VampirePallor", turned ? 1f : 0f);
                    if (turned) { material.EnableKeyword("_KEEPER_VAMPIRE"); }
                    else { material.DisableKeyword("_KEEPER_VAMPIRE"); }
                }
            }
            active = turned;
        }

        void Prepare()
        {
            // NativeLady and NativeGentleman bodies get no features or material changes. Marking
            // them prepared stops the scan from repeating, so only the scale changes for them.
            if (body.GetComponent<NativeLady>() != null || body.GetComponent<NativeGentleman>() != null)
            {
                prepared = true;
                return;
            }
            // Enumerable.First throws when no child transform name ends in _head, so the rig must
            // have a head bone.
            Transform head = System.Linq.Enumerable.First(body.GetComponentsInChildren<Transform>(true), t => t.name.EndsWith("_head"));
            features = Object.Instantiate(Resources.Load<GameObject>("KeeperVampire/" + (female ? "female" : "male")), head, false);
            features.name = "Turned Keeper features";
            // The features take the body's layer and shadow setting so they render like the rest
            // of the body.
            foreach (Transform part in features.GetComponentsInChildren<Transform>(true)) { part.gameObject.layer = layer; }
            foreach (Renderer feature in features.GetComponentsInChildren<Renderer>()) { feature.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off; }
            // Distinct shared materials from every skinned renderer, inactive ones included.
            foreach (Material material in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(
                body.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.sharedMaterials)))
            {
                // On female bodies, materials with these name prefixes are collected and copied
                // for the shader swap even without the pallor property.
                bool transparentEyes = female && (material.name.StartsWith("Arianne") || material.name.Contains("bare legs"));
                if (transparentEyes || material.HasProperty("_VampirePallor") && !material.name.StartsWith("Black dress", System.StringComparison.Ordinal))
                {
                    surfaces.Add(material);
                    // The copy is taken before any change, so it holds the untouched original.
                    if (transparentEyes) { restored.Add(material, new Material(material)); }
                }
            }
            prepared = true;
        }

        internal static Shader SkinShader { get { return Resources.Load<Shader>("KeeperVampire/Skin"); } }

        /// <summary>
        /// Rebuilds the skin shader from the saved original, reading the base texture from
        /// baseColorTexture or mainTexture and the normal map from normalTexture or _BumpMap. The
        /// cull mode defaults to 2, Unity's back-face culling, when absent.
        /// </summary>
        internal static void PrepareSkin(Material material, Material original)
        {
            Texture source = original.HasProperty("baseColorTexture") ? original.GetTexture("baseColorTexture") : original.mainTexture;
            Texture normal = original.HasProperty("normalTexture") ? original.GetTexture("normalTexture")
                : original.HasProperty("_BumpMap") ? original.GetTexture("_BumpMap") : null;
            Vector2 scale = original.mainTextureScale, offset = original.mainTextureOffset;
            Color color = original.color;
            float cull = original.HasProperty("_Cull") ? original.GetFloat("_Cull") : 2f;
            material.shader = SkinShader;
            material.mainTextureScale = scale;
            material.mainTextureOffset = offset;
            material.SetFloat("_Cull", cull);
            material.SetTexture("_BaseMap", source);
            material.SetColor("_BaseColor", color);
            // The normal-map keyword is enabled only when a normal texture was found.
            if (normal != null) { material.SetTexture("_BumpMap", normal); material.EnableKeyword("_NORMALMAP"); }
            WorldMattePolicy.Apply(material, false);
        }

        public void Dispose()
        {
            // Apply(null) reverts, because IsTurned(null) is false.
            if (active && body != null) { Apply(null); }
            // The original copies are destroyed; the shared materials themselves stay.
            foreach (Material material in restored.Values) { Release(material); }
            restored.Clear();
            surfaces.Clear();
            if (features != null) { Release(features); }
        }

        static void Release(Object value)
        {
            // Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
            // destruction does not run.
            if (Application.isPlaying) { Object.Destroy(value); } else { Object.DestroyImmediate(value); }
        }
    }
}
