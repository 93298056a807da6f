/*
 * Gives a bonnet a colour name and a tint from its quality. "fine" and "exquisite" take
 * KeeperArmorTint's colour, and any other quality is white, written to the first material's
 * _BaseColor.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Recolours one already assigned, otherwise untouched Meshy bonnet.</summary>
    public static class BonnetAppearance
    {
        public static string ColorName(string quality) =>
            quality == "fine" ? "blue" : quality == "exquisite" ? "periwinkle" : "white";

        public static void Apply(Renderer renderer, string quality, MaterialPropertyBlock block)
        {
            renderer.GetPropertyBlock(block, 0);
            KeeperArmorTint.TryColor(quality, out Color color);
            if (quality != "fine" && quality != "exquisite") color = Color.white;
            block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(block, 0);
            // Cleared so the caller can reuse the block.
            block.Clear();
        }
    }
}
