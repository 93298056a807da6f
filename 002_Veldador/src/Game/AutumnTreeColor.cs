using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Tints a tree's leaves to a season. Every material on the tree that uses the
    /// autumn leaves shader gets its season, variation and tint values through a
    /// per-renderer property block; on disable the material's own values are put back.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Veldador/World Building/Landscaping/Autumn Tree Color")]
    public sealed class AutumnTreeColor : MonoBehaviour
    {
        // One MaterialPropertyBlock, not a Material instance per renderer.
        MaterialPropertyBlock block;

        /// <summary>0 = Green, .25 = Yellow, .5 = Orange, .75 = Red, 1 = Brown.</summary>
        [Tooltip("0 Green, .25 Yellow, .5 Orange, .75 Red, 1 Brown.")]
        [Range(0f, 1f)] public float season = 0.5f;

        /// <summary>0 uses the selected colour; 1 varies through the full palette by placement.</summary>
        [Tooltip("0 uses the selected colour; 1 varies through the full palette by placement.")]
        [Range(0f, 1f)] public float colourVariation;

        /// <summary>
        /// Mix neighbouring autumn shades within this tree while retaining its primary colour.
        /// </summary>
        [Tooltip("Mix neighbouring autumn shades within this tree while retaining its primary colour.")]
        [Range(0f, 1f)] public float canopyVariation = 0.7f;

        public bool useCustomLeafColour;
        /// <summary>
        /// Used only when useCustomLeafColour is set. The flag reaches the shader as
        /// _UseCustomColor 1 or 0.
        /// </summary>
        public Color leafColour = new Color(0.80f, 0.30f, 0.05f, 1f);

        void OnEnable() => Apply();
        /// <summary>
        /// With ExecuteAlways, inspector edits recolour the tree in edit mode at once.
        /// </summary>
        void OnValidate() => Apply();
        /// <summary>
        /// Writes the material's own values back rather than clearing the block, so other block
        /// properties survive.
        /// </summary>
        void OnDisable() => Apply(restore: true);

        [ContextMenu("Apply leaf colour")]
        public void Apply() => Apply(restore: false);

        void Apply(bool restore)
        {
            // One block is reused for every renderer and material index.
            block ??= new MaterialPropertyBlock();
            // Includes inactive children, so hidden branches are tinted before they appear.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    var material = materials[m];
                    if (!material || material.shader.name != "Veldador/Autumn Leaves") continue;
                    // Reads the current block first so properties set by others on this material
                    // index are kept.
                    renderer.GetPropertyBlock(block, m);
                    block.SetFloat("_Season", restore ? material.GetFloat("_Season") : season);
                    block.SetFloat("_SeasonVariation", restore ? material.GetFloat("_SeasonVariation") : colourVariation);
                    block.SetFloat("_CanopyVariation", restore ? material.GetFloat("_CanopyVariation") : canopyVariation);
                    block.SetFloat("_UseCustomColor", restore ? material.GetFloat("_UseCustomColor") : (useCustomLeafColour ? 1f : 0f));
                    block.SetColor("_LeafTint", restore ? material.GetColor("_LeafTint") : leafColour);
                    renderer.SetPropertyBlock(block, m);
                }
            }
        }
    }
}
