/*
 * Replaces URP Lit materials with copies using a dyed-fabric shader from Resources, caching one
 * copy per source material in a component added to the renderer, which destroys its copies when it
 * goes away. Prepare returns true only when the slot was replaced; a source in the owner's items
 * is converted in place and false returned, as when the shader is missing or unsupported.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    [DisallowMultipleComponent]
    internal sealed class DyedFabricMaterials : MonoBehaviour
    {
        private static Shader shader;
        private readonly Dictionary<Material, Material> variants = new Dictionary<Material, Material>();

        internal static bool Prepare(Renderer renderer, Material[] materials, int index, KeeperMaterials owner)
        {
            var source = materials[index];
            if (source.shader.name != "Universal Render Pipeline/Lit") return false;
            if (!shader) shader = Resources.Load<Shader>("KeeperEquipment/DyedFabric");
            if (!shader || !shader.isSupported) return false;
            if (owner && owner.items.Contains(source)) { Apply(source); return false; }
            var fabric = renderer.TryGetComponent(out DyedFabricMaterials existing) ? existing
                : renderer.gameObject.AddComponent<DyedFabricMaterials>();
            if (!fabric.variants.TryGetValue(source, out var variant))
            {
                variant = new Material(source) { name = source.name };
                Apply(variant);
                fabric.variants.Add(source, variant);
            }
            materials[index] = variant;
            return true;
        }

        private static void Apply(Material material)
        {
            // Render queue and keywords are saved and reapplied because swapping the shader may
            // change them.
            int queue = material.renderQueue;
            var keywords = material.shaderKeywords;
            material.shader = shader;
            material.shaderKeywords = keywords;
            material.renderQueue = queue;
            WorldMattePolicy.Apply(material, false);
        }

        private void OnDestroy()
        {
            foreach (var material in variants.Values)
            {
                // DestroyImmediate is needed outside play mode, where Destroy is not allowed.
                if (Application.isPlaying) Destroy(material);
                else DestroyImmediate(material);
            }
        }
    }
}
