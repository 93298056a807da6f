/*
 * Produces fabric textures and tinted item previews for the shop. ShopFabric picks a texture for
 * an opacity band and binds it under several shader property names. ShopItemPreview rasterizes an
 * equipment portrait and the damask pattern into 160×160 pixel arrays once. Each Refresh then
 * recolors them into a single output texture, skipping the work when the color and opacity have
 * not changed since the last call.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// Damask fabric texture for an opacity band: plain white at 0, the full pattern at 100,
    /// and a prebaked damask finish for any other band.
    internal static class ShopFabric
    {
        internal static Texture TextureFor(int opacity)
        {
            return opacity == 0 ? Texture2D.whiteTexture
                : opacity == 100 ? ApparelPattern.Texture
                : Resources.Load<Texture2D>("KeeperEquipment/FabricFinishes/damask-" + opacity);
        }
        internal static void Apply(MaterialPropertyBlock block, Texture fabric)
        {
            // The same texture is bound under three property names so that shaders using any one
            // of these names all pick it up.
            block.SetTexture("_BaseMap", fabric); block.SetTexture("_MainTex", fabric); block.SetTexture("baseColorTexture", fabric);
        }
    }

    internal sealed class ShopItemPreview
    {
        private const int Size = 160;
        private readonly Texture2D image;
        private readonly Color32[] original, pattern, pixels;
        private string lastColor;
        private int lastOpacity;
        internal Texture2D Image { get { return image; } }
        /// Builds the preview from the offer's equipment portrait. Refresh tints it with the
        /// chosen color and darkens it by the damask pattern at the chosen opacity.
        internal ShopItemPreview(Newtonsoft.Json.Linq.JObject offer, bool female)
            : this(EquipmentPortraitIcons.Get(new Newtonsoft.Json.Linq.JObject {
                ["quality"] = "sturdy",
                ["headwearStyle"] = (string)offer["sku"]
            }, (string)offer["slot"], female, null, false)) { }
        internal ShopItemPreview(Texture2D portrait)
        {
            // The output texture also serves as the readback target for Read, so it must exist
            // before either portrait or pattern is read.
            image = new Texture2D(Size, Size, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.DontSave
            };
            original = Read(portrait); pattern = Read(ApparelPattern.Texture);
            pixels = new Color32[original.Length];
        }
        private Color32[] Read(Texture source)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture render = RenderTexture.GetTemporary(Size, Size, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Both sources are scaled to 160×160 through a temporary render texture. The finally
            // block restores the previously active target and releases the temporary one.
            try { Graphics.Blit(source, render); RenderTexture.active = render;
                image.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
                return image.GetPixels32();
            } finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(render); }
        }
        internal void Refresh(string color, int opacity)
        {
            if (color == lastColor && opacity == lastOpacity) return;
            Color tint = OutfitPalette.Swatch(color);
            for (int index = 0; index < pixels.Length; index++)
            {
                Color32 fabric = original[index];
                // Rec. 709 luminance of the portrait pixel, in the range 0 to 1.
                float shade = (0.2126f * fabric.r + 0.7152f * fabric.g + 0.0722f * fabric.b) / 255f;
                // Brightness is kept within .48 to 1 so dark areas keep the tint. A luminance of
                // .25 gives .48 + .52·.5 = .74.
                float value = .48f + .52f * Mathf.Sqrt(shade);
                int x = index % Size, y = index / Size;
                // The pattern is sampled at three times its size, so it tiles three times across
                // the preview.
                Color32 ornament = pattern[(y * 3 % Size) * Size + x * 3 % Size];
                // The pattern's red channel, converted to linear and scaled by opacity, sets how
                // far each pixel darkens toward black. Full red at opacity 50 gives .5.
                float ornamentStrength = Mathf.GammaToLinearSpace(ornament.r / 255f)
                    * Mathf.Clamp01(opacity / 100f);
                Color tinted = tint * value;
                tinted = Color.Lerp(tinted.linear, Color.black, ornamentStrength).gamma;
                Color color32 = tinted;
                // Alpha comes from the portrait, so the item's silhouette is kept.
                color32.a = fabric.a / 255f;
                pixels[index] = color32;
            }
            image.SetPixels32(pixels); image.Apply(false, false);
            lastColor = color; lastOpacity = opacity;
        }
        internal void Dispose() { UnityEngine.Object.Destroy(image); }
    }
}
