/*
 * Attaches a separate skinned dress to a keeper model. Attach copies the body renderer's placement
 * and skeleton onto a new renderer with the dress mesh, swaps the body to a base mesh with an
 * extra footwear material, registers the new materials with KeeperMaterials and starts
 * FemaleSkirtMotion. The dress materials are built once per component and cached. ApplyCorset
 * keeps the dress to its first three materials and passes the corset to KeeperTorsoApparel.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Veldador.Game {
    /// <summary>Separate black high-low dress.</summary>
    public sealed class FemaleDress : MonoBehaviour {
        public const string Look = "victorian-black-dress";
        SkinnedMeshRenderer dress;
        Material[] materials;
        public static void Attach(GameObject model, int layer, bool shadows, bool playableLighting = false) {
            // A model that already has the component is left untouched, so repeated calls add
            // nothing.
            if (model.GetComponent<FemaleDress>()) return;
            var mesh = Resources.Load<Mesh>("KeeperSelection/FemaleOutfits/DressLOD0");
            if (mesh == null) throw new InvalidOperationException("Missing high-low dress mesh");
            // The body is the first skinned renderer with more than 2000 vertices. First throws if
            // there is none.
            var body = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.sharedMesh.vertexCount > 2000);
            var dressComponent = model.AddComponent<FemaleDress>();
            var garment = new GameObject("female-high-low-dress") { layer = layer };
            // The garment takes the body's parent and local transform, so both meshes start in the
            // same space before skinning.
            garment.transform.SetParent(body.transform.parent, false);
            garment.transform.localPosition = body.transform.localPosition;
            garment.transform.localRotation = body.transform.localRotation;
            garment.transform.localScale = body.transform.localScale;
            dressComponent.dress = garment.AddComponent<SkinnedMeshRenderer>();
            dressComponent.dress.sharedMesh = mesh;
            // Sharing the body's bones array makes the dress deform with the same skeleton. The
            // dress mesh's bindposes must follow that bone order.
            dressComponent.dress.bones = body.bones;
            dressComponent.dress.rootBone = body.rootBone;
            // This call also fills the cached materials field, which is registered with
            // KeeperMaterials below.
            dressComponent.dress.sharedMaterials = dressComponent.Materials();
            if (playableLighting)
                foreach (var material in dressComponent.dress.sharedMaterials) material.shader = KeeperVampireAppearance.SkinShader;
            model.GetComponent<KeeperMaterials>().items.AddRange(dressComponent.materials);
            dressComponent.dress.updateWhenOffscreen = true;
            // Bone4 lets each vertex blend up to four bone weights.
            dressComponent.dress.quality = SkinQuality.Bone4;
            dressComponent.dress.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            var baseMesh = Resources.Load<Mesh>("KeeperSelection/FemaleOutfits/HighLowDressBase");
            var footwear = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Dress bare legs and low shoes" };
            footwear.SetTexture("_BaseMap", Resources.Load<Texture2D>("KeeperSelection/FemaleOutfits/DressBareLegs"));
            footwear.SetColor("_BaseColor", Color.white);
            footwear.SetFloat("_Smoothness", 0.15f);
            ClothingRelief.Apply(footwear, "female-footwear", 0.65f, 0f);
            model.GetComponent<KeeperMaterials>().items.Add(footwear);
            // The footwear material goes into a new last slot, after the body's existing
            // materials.
            body.sharedMaterials = body.sharedMaterials.Concat(new[] { footwear }).ToArray();
            body.sharedMesh = baseMesh;
            // The skirt motion receives the dress renderer and the full mesh, which supplies the
            // hip bindpose.
            model.AddComponent<FemaleSkirtMotion>().Initialize(dressComponent.dress, mesh);
            // The dress first shows four materials, and this call trims it to three.
            dressComponent.ApplyCorset(null);
        }
        /// <summary>
        /// Order matters because later code uses indices: 0 lining, 1 lace, 2 satin edging, 3
        /// corset colour.
        /// </summary>
        Material[] Materials() {
            if (materials != null) return materials;
            Material Make(string name, Color color, float smoothness) {
                var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
                material.SetColor("_BaseColor", color); material.SetFloat("_Smoothness", smoothness);
                // For URP Lit, _Cull 0 turns culling off, so both faces of the cloth are drawn.
                material.SetFloat("_Cull", 0); return material;
            }
            var lace = Make("Black dress floral lace", new Color(0.667f, 0.667f, 0.667f), 0.15f);
            lace.SetTexture("_BaseMap", Resources.Load<Texture2D>("KeeperEquipment/FemaleGloveLace"));
            // Lace texels with alpha below 0.4 are discarded. The keyword, RenderType tag and
            // AlphaTest queue are set alongside the float so the material really renders as
            // cutout.
            lace.SetFloat("_AlphaClip", 1); lace.SetFloat("_Cutoff", 0.4f);
            lace.EnableKeyword("_ALPHATEST_ON"); lace.SetOverrideTag("RenderType", "TransparentCutout");
            lace.renderQueue = (int)RenderQueue.AlphaTest;
            materials = new[] {
                Make("Black dress lining", new Color(0.094f, 0.09f, 0.106f), 0.12f), lace,
                Make("Black dress satin edging", new Color(0.063f, 0.059f, 0.071f), 0.55f),
                Make("Dress corset color", new Color(0.09f, 0.082f, 0.106f), 0.3f)
            };
            ClothingRelief.Apply(materials[0], "fabric", 0.60f, 0.0012f); ClothingRelief.Apply(lace, "lace", 0.8f, 0f); ClothingRelief.Apply(materials[2], "satin", 0.4f, 0f);
            ApparelPattern.Apply(materials[3], ApparelPattern.Surface.Corset);
            return materials;
        }
        public void ApplyCorset(string quality) {
            // The corset-colour material is kept out of the dress slots but stays in the cache and
            // in KeeperMaterials.
            dress.sharedMaterials = Materials().Take(3).ToArray();
            KeeperTorsoApparel.For(gameObject, true).Apply(quality);
        }
    }
}
