/*
 * Draws the player's level badge: a frame, a disc tinted with the faction colour, the level
 * number, and the faction's lunar icon above it. DrawFrame is shared and can paint the disc with
 * the nameplate fill instead. Otherwise it uses radial gradient textures, built once per faction
 * and kept in static fields.
 */
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class HudLevelBadge
    {
        static Texture2D vampireFill;
        static Texture2D lycanFill;

        public static void Draw(Rect rect, string number, JObject state)
        {
            // The faction is read from keeperAllegiance.faction. A missing object gives null.
            var faction = (string)(state?["keeperAllegiance"] as JObject)?["faction"];
            var lunarIcon = DrawFrame(rect, faction, useNameplateTexture: false);
            HudArt.Text(rect, number, 29, true);
            if (lunarIcon != null)
                HudArt.Icon(new Rect(rect.center.x + 8, rect.center.y - 42, 34, 34), lunarIcon);
        }

        internal static string DrawFrame(Rect rect, string faction, bool useNameplateTexture = false)
        {
            HudArt.Frame(rect, "level");
            KeeperFactionStyle.TryGet(faction, out var color, out var lunarIcon);
            // When no style is found, only the frame is drawn and null is returned, so Draw adds
            // no icon.
            if (lunarIcon == null) return null;
            // For example, a badge 72 wide gives a disc of 96 × 0.6458 ≈ 62.
            var size = (rect.width + 24) * 0.6458333f;
            var disc = new Rect(rect.center.x - size / 2, rect.center.y - size / 2, size, size);
            if (useNameplateTexture)
            {
                // The lycan disc is drawn at 72% opacity; every other faction is drawn fully
                // opaque.
                var opacity = faction == "lycan" ? 0.72f : 1f;
                FactionNameplateFill.DrawCircle(disc, color, opacity);
                return lunarIcon;
            }
            Texture2D fill = null;
            // Only vampire and lycan get a gradient disc. Any other faction with a style still
            // returns its icon, but no disc is painted.
            if (faction == "vampire") { if (!vampireFill) vampireFill = Fill(color); fill = vampireFill; }
            else if (faction == "lycan") { if (!lycanFill) lycanFill = Fill(color); fill = lycanFill; }
            if (fill) GUI.DrawTexture(disc, fill);
            return lunarIcon;
        }

        static Texture2D Fill(Color color)
        {
            // A radial disc texture: the colour runs from 1.12× at the centre down to 0.65× at
            // radius 63.
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[128 * 128];
            for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++)
            {
                var distance = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f));
                var value = color * Mathf.Lerp(1.12f, .65f, Mathf.Clamp01(distance / 63));
                // Alpha is 1 inside radius 63 and falls to 0 at radius 64, which softens the edge.
                // A pixel at distance 63.5 gets alpha 0.5.
                value.a = Mathf.Clamp01(64 - distance); pixels[y * 128 + x] = value;
            }
            // No mipmaps are generated, and passing true makes the texture no longer readable from
            // the CPU.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
    }
}
