/*
 * Picks headwear tint colours from item quality and writes them into chosen material slots through
 * a shared MaterialPropertyBlock, leaving the shared materials unchanged.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Tints headwear materials by item quality.</summary>
    public static class HatQualityAppearance
    {
        /// <summary>
        /// Only fine and exquisite use the armour tint. Every other quality gets near-black or
        /// light grey whatever TryColor returns.
        /// </summary>
        public static Color ColorFor(string quality, bool darkSturdy)
        {
            KeeperArmorTint.TryColor(quality, out Color color);
            return quality is "fine" or "exquisite" ? color
                : darkSturdy ? new Color(.075f, .080f, .090f) : new Color(.85f, .85f, .85f);
        }

        /// <summary>
        /// Bonnets are handed off entirely. Other styles tint material 1, and flat caps also tint
        /// material 0 dark, as do gothic plumes for material 3.
        /// </summary>
        public static void Apply(Renderer renderer, string style, string quality, MaterialPropertyBlock block)
        {
            if (style == "bonnet-black")
            {
                BonnetAppearance.Apply(renderer, quality, block);
                return;
            }
            bool flatCap = style.StartsWith("flat-cap-");
            Set(renderer, 1, ColorFor(quality, flatCap), block);
            if (flatCap) Set(renderer, 0, ColorFor(quality, true), block);
            if (style == "gothic-plume-black") Set(renderer, 3, ColorFor(quality, true), block);
        }

        /// <summary>
        /// Reads the block already set on that material slot so its other properties survive,
        /// overrides _BaseColor, and clears the block afterwards so the shared block carries
        /// nothing into its next use.
        /// </summary>
        private static void Set(Renderer renderer, int index, Color color, MaterialPropertyBlock block)
        {
            block.Clear();
            renderer.GetPropertyBlock(block, index);
            block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(block, index);
            block.Clear();
        }
    }
}
