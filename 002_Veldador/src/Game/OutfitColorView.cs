/*
 * Dyes a character model's apparel. Apply first restores the original blouse texture and colour
 * once a blouse dye is removed, and reruns FabricFinish when the dyes or corset visibility change.
 * When any input differs from the last call, it rebuilds a list of renderer material slots. That
 * rebuild writes dye colours straight into the model's KeeperMaterials, maps each renderer to a
 * slot by its ancestor names, filters out hardware materials and stores per-slot colour, opacity
 * and fabric flags. Every call then pushes the stored targets through MaterialPropertyBlocks.
 * Blocks saved for purchased or shop-opacity slots let RestorePurchasedDyes return those renderers
 * to their saved state.
 */
using System.Collections.Generic;
using System.Linq;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Tints only parameters authored for apparel.
    /// </summary>
    public sealed class OutfitColorView
    {
        /// <summary>
        /// Per material slot: renderer, material index, base colour, backpack body, paletted cloth,
        /// two-sided parasol cloth, opacity percent (null when none) and pattern-mapped fabric.
        /// </summary>
        readonly List<(Renderer, int, Color, bool, bool, bool, int?, bool)> targets =
            new List<(Renderer, int, Color, bool, bool, bool, int?, bool)>();
        /// <summary>
        /// Scratch block reused for every target to avoid allocating per frame.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Saved property blocks per renderer and material index for slots with a purchase or shop
        /// opacity; cleared on every rebuild.
        /// </summary>
        readonly Dictionary<(Renderer, int), MaterialPropertyBlock> beforePurchaseDye =
            new Dictionary<(Renderer, int), MaterialPropertyBlock>();
        /// <summary>
        /// Original blouse texture and colour per material, captured before the first blouse dye
        /// and restored when the dye is removed.
        /// </summary>
        readonly Dictionary<Material, (Texture, Color)> originalBlouses =
            new Dictionary<Material, (Texture, Color)>();
        // One colormap pixel shared by every tinted backpack: gloss and
        // perspective come from UniversalRP/Lit, not baked photo lighting.
        static Texture2D backpackFabric;
        string hat, boots;
        bool corset;
        /// <summary>
        /// False until the first rebuild, so the first call always builds targets even when every
        /// input is null.
        /// </summary>
        bool initialized;
        // Stored clone can be replaced while a fitting-room preview is open.
        // A reference comparison would then redress the body on every frame.
        JToken colors;
        JObject lastPurchased;

        /// <summary>
        /// Puts each saved block back on its renderer, skipping renderers that have been destroyed.
        /// </summary>
        internal void RestorePurchasedDyes()
        {
            foreach (var pair in beforePurchaseDye)
                if (pair.Key.Item1)
                    pair.Key.Item1.SetPropertyBlock(pair.Value, pair.Key.Item2);
        }

        public void Apply(GameObject model, JObject dyes,
            string hatStyle = null, string bootId = null,
            bool corsetVisible = false, JObject purchased = null)
        {
            // Blouse dyes are written straight onto materials, not into property blocks, so they
            // persist until restored here.
            if (colors?["blouse"] != null && dyes?["blouse"] == null)
            {
                foreach (var saved in originalBlouses)
                    if (saved.Key)
                    {
                        saved.Key.SetTexture("_BlouseFabric", saved.Value.Item1);
                        saved.Key.SetColor("_BlouseDye", saved.Value.Item2);
                    }
                originalBlouses.Clear();
            }
            // DeepEquals compares JSON content, so a changed dye is seen even when the same object
            // is passed again.
            if (!JToken.DeepEquals(colors, dyes) || corset != corsetVisible)
                FabricFinish.Apply(model, dyes);
            // Without any change only the existing targets are pushed again below.
            if (!initialized || !JToken.DeepEquals(colors, dyes) || hat != hatStyle ||
                boots != bootId || corset != corsetVisible ||
                !JToken.DeepEquals(purchased, lastPurchased))
            {
                initialized = true;
                // A clone is stored so that later edits to the caller's object still count as a
                // change.
                colors = dyes?.DeepClone(); hat = hatStyle; boots = bootId;
                corset = corsetVisible; targets.Clear();
                lastPurchased = purchased;
                beforePurchaseDye.Clear();
                // This branch runs only when at least one of these five dye keys is set and the
                // model has KeeperMaterials.
                if (dyes != null && (dyes["shirt"] != null || dyes["pants"] != null ||
                    dyes["shoes"] != null || dyes["blouse"] != null ||
                    dyes["laceSleeves"] != null) &&
                    model.GetComponent<KeeperMaterials>() is KeeperMaterials palette &&
                    palette != null)
                    // Female clothing deliberately keeps authored normals/specular
                    // grain. Pushing its whole source range up whitewashes wool.
                    foreach (var material in palette.items)
                    {
                        if (!material) continue;
                        if (material.HasProperty("_BlouseDye"))
                        {
                            if (dyes["blouse"] != null)
                            {
                                // Only the set's authored body mesh. Neck settings
                                // and companion apparel remain unmistakably white.
                                if (!originalBlouses.ContainsKey(material))
                                    originalBlouses.Add(material,
                                        (material.GetTexture("_BlouseFabric"),
                                         material.GetColor("_BlouseDye")));
                                material.SetTexture("_BlouseFabric",
                                    Resources.Load<Texture2D>(
                                        "KeeperSelection/FemaleAppearance/BlouseFabric"));
                                material.SetColor("_BlouseDye",
                                    OutfitPalette.Swatch((string)dyes["blouse"]));
                            }
                            if (dyes["laceSleeves"] != null)
                                // The scalloped hem is a stitched ruffle cuff.
                                material.SetColor("_SleeveDye",
                                    OutfitPalette.Swatch((string)dyes["laceSleeves"]));
                        }
                        if (dyes["shirt"] != null && material.HasProperty("_ShirtTint"))
                            material.SetColor("_ShirtTint",
                                OutfitPalette.Swatch((string)dyes["shirt"]));
                        // The _PantsDye property gates both pants and shoes; _ShoesDye is set
                        // without a separate property check.
                        if (material.HasProperty("_PantsDye"))
                        {
                            if (dyes["pants"] != null)
                                material.SetColor("_PantsDye",
                                    OutfitPalette.Swatch((string)dyes["pants"]));
                            if (dyes["shoes"] != null)
                                material.SetColor("_ShoesDye",
                                    OutfitPalette.Swatch((string)dyes["shoes"]));
                        }
                    }

                var keeperMaterials = model.GetComponent<KeeperMaterials>();
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    // A null slot means no apparel ancestor was found, or a socket or stone node
                    // came first.
                    var slot = Slot(renderer.transform, model.transform);
                    if (slot == null) continue;
                    // A slot with no dye gets white as its base colour.
                    var name = (string)dyes?[slot];
                    var color = name == null ? Color.white : OutfitPalette.Swatch(name);
                    var materials = renderer.sharedMaterials;
                    var edited = false;
                    for (var index = 0; index < materials.Length; index++)
                    {
                        if (!materials[index]) continue;
                        var material = materials[index].name.ToLowerInvariant();
                        // Boot meshes take dye only on materials whose lowercase names end in "
                        // leather" or " damask".
                        if (slot == "boots" &&
                            !material.EndsWith(" leather", System.StringComparison.Ordinal) &&
                            !material.EndsWith(" damask", System.StringComparison.Ordinal))
                            continue;
                        // Other slots skip metal, brass, buckle, gem and socket materials, and the
                        // corset's third material (index 2).
                        if (slot != "boots" &&
                            (material.Contains("metal") || material.Contains("brass") ||
                             material.Contains("buckle") || material.Contains("gem") ||
                             material.Contains("socket") ||
                             (slot == "corset" && index == 2))) continue;
                        var backpackBody = slot == "backpack";
                        if (backpackBody && !material.Contains("backpack leather"))
                            continue;
                        // Prepare may replace entries in the local array; a single assignment
                        // after the loop commits them.
                        if (!backpackBody)
                            edited |= DyedFabricMaterials.Prepare(renderer, materials, index, keeperMaterials);
                        var transparentCap = slot == "hat" &&
                            dyes?["hatOpacity"] != null &&
                            (index == 1 || material.Contains("damask"));
                        // Slots with no dye and no hat opacity are not tinted.
                        if (name == null && !transparentCap) continue;
                        // Per-slot shop opacity is read from "<slot>ShopOpacity", for example
                        // "hatShopOpacity".
                        var shopOpacity = (int?)dyes[slot + "ShopOpacity"];
                        // Only the slot is registered here; the block is filled with the
                        // renderer's current values just before this call's tint is written.
                        if (purchased?[slot] != null || shopOpacity.HasValue)
                            // Before a later settings refresh so retracting a
                            // stale purchase can restore the wardrobe colour.
                            beforePurchaseDye[(renderer, index)] =
                                new MaterialPropertyBlock();
                        var batiste = materials[index].name == "Damask panels" ||
                            materials[index].name == "Black dress lining" ||
                            materials[index].name == "Black parasol fabric";
                        var parasol = materials[index].name ==
                            "Black parasol fabric";
                        // Only materials with _KeeperPaletteCloth qualify, and only when shop
                        // opacity is set, the fabric is batiste, or the slot is hat, gloves,
                        // corset or parasol.
                        var palettedCloth = materials[index].HasProperty(
                            "_KeeperPaletteCloth") &&
                            (shopOpacity.HasValue || batiste || slot == "hat" ||
                            slot == "gloves" || slot == "corset" ||
                            slot == "parasol");
                        // A shop opacity takes precedence over the pattern opacity, and a
                        // transparent cap's hat opacity overrides both.
                        if (!shopOpacity.HasValue && batiste)
                            shopOpacity = FabricFinish.PatternOpacity(slot, dyes);
                        if (transparentCap)
                            shopOpacity = FabricFinish.Opacity((string)dyes["hatOpacity"]);
                        var baseColor = color;
                        // An undyed transparent cap keeps its current base colour, from the block
                        // if it has one or else from the material.
                        if (transparentCap && name == null)
                        {
                            renderer.GetPropertyBlock(block, index);
                            baseColor = block.HasColor("_BaseColor") ?
                                block.GetColor("_BaseColor") :
                                materials[index].GetColor("_BaseColor");
                        }
                        // Paletted cloth keeps the material's own alpha instead of the swatch's.
                        if (palettedCloth) baseColor.a = materials[index].GetColor("_BaseColor").a;
                        // True for batiste fabric, except a dress set to "Lace", or for paletted
                        // cloth whose base map is already the apparel pattern.
                        var mappedFabric = batiste && !(slot == "dress" &&
                            (string)dyes?["dressLace"] == "Lace") ||
                            (palettedCloth && materials[index].GetTexture(
                                "_BaseMap") == ApparelPattern.Texture);
                        targets.Add((renderer, index, baseColor, backpackBody,
                            palettedCloth, parasol, shopOpacity, mappedFabric));
                    }
                    if (edited) renderer.sharedMaterials = materials;
                }
            }

            // MaterialPropertyBlock is per renderer and keeps shared materials
            // intact. Converter-authored URP/UBER and URP/StandardTrimmed use
            // different names for these alpha-tested dye channels.
            foreach (var target in targets)
            {
                // Destroyed renderers are skipped, not removed from the list.
                if (!target.Item1) continue;
                if (beforePurchaseDye.TryGetValue((target.Item1, target.Item2),
                    out var baseline))
                    target.Item1.GetPropertyBlock(baseline, target.Item2);
                // When the material has no block of its own, the renderer-wide block is used so
                // its overrides are kept.
                target.Item1.GetPropertyBlock(block, target.Item2);
                if (block.isEmpty) target.Item1.GetPropertyBlock(block);
                // Opacity is a percentage: 40 gives 0.4, and null gives 0 with no finish map,
                // since null > 0 is false.
                if (target.Item5)
                {
                    block.SetFloat("_KeeperPaletteCloth", 1f);
                    block.SetFloat("_KeeperTwoSidedCloth",
                        target.Item6 ? 1f : 0f);
                    block.SetFloat("_KeeperBaroqueOpacity",
                        (target.Item7 ?? 0) / 100f);
                    if (target.Item7 > 0)
                        block.SetTexture("_KeeperFinishMap",
                            ApparelPattern.Texture);
                    // With an opacity set, a pattern base map is swapped for white so the pattern
                    // comes only from the finish map.
                    if (target.Item7.HasValue &&
                        (target.Item8 || block.GetTexture("_BaseMap") ==
                        ApparelPattern.Texture))
                        block.SetTexture("_BaseMap", Texture2D.whiteTexture);
                }
                else if (target.Item7.HasValue)
                    ShopFabric.Apply(block, ShopFabric.TextureFor(target.Item7.Value));
                // The backpack fabric texture is loaded once and then shared by every backpack.
                if (target.Item4)
                {
                    if (!backpackFabric)
                        backpackFabric = Resources.Load<Texture2D>(
                            "KeeperEquipment/BackpackDye");
                    // Patent lacquer: one dull Lit layer. Two samples can
                    // legitimately compete as Standard/Unlit/material. Clear
                    // the decal too because Standard may prefer its albedo.
                    block.SetTexture("baseColorTexture", backpackFabric);
                    block.SetTexture("_BaseMap", backpackFabric);
                    block.SetTexture("_MainTex", backpackFabric);
                }
                // The colour is written under all three names, with baseColorFactor in linear
                // space.
                block.SetColor("_BaseColor", target.Item3);
                block.SetColor("_Color", target.Item3);
                block.SetColor("baseColorFactor", target.Item3.linear);
                target.Item1.SetPropertyBlock(block, target.Item2);
            }
        }

        /// <summary>
        /// Walks up from the node toward the root, excluding the root, and the first recognised
        /// name wins; a mesh under "fitted-glove-left" gives "gloves", but a socket- or stone- node
        /// met first gives null.
        /// </summary>
        static string Slot(Transform node, Transform root)
        {
            for (; node && node != root; node = node.parent)
            {
                var name = node.name;
                if (name.StartsWith("socket-", System.StringComparison.Ordinal) ||
                    name.StartsWith("stone-", System.StringComparison.Ordinal))
                    return null;
                if (name is "Keeper parasol" or "NPC open parasol" or
                    "NPC closed parasol") return "parasol";
                if (name == "inventory-backpack") return "backpack";
                if (name == "female-high-low-dress") return "dress";
                if (name == "victorian-jacket") return "jacket";
                if (name == "fitted-corset") return "corset";
                if (name is "Black top hat" or "armor-top-hat") return "hat";
                if (name.StartsWith("fitted-glove-", System.StringComparison.Ordinal) ||
                    name.StartsWith("glove-lining-", System.StringComparison.Ordinal))
                    return "gloves";
                if (name.StartsWith("armor-belt-", System.StringComparison.Ordinal))
                    return "belt";
                if (name == "fitted-buckled-boots") return "boots";
            }
            return null;
        }
    }
}
