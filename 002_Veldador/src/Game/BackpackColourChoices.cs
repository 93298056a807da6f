/*
 * Draws two sliders that pick the backpack's main and trim colours from fixed lists. Each changed
 * choice is written into the preview through CreationOutfitColors.WithColor, and the preview is
 * returned. When nothing changes, the preview is returned as given.
 */
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class BackpackColourChoices
    {
        public static readonly string[] Main = new[] { "Original", "Black", "Brown", "Ivory", "White" };
        public static readonly string[] Trim = new[] { "Match main colour", "Black", "Brown", "Ivory", "White" };

        /// <summary>
        /// Looks the name up in the lady apparel colours first and falls back to OutfitPalette, so
        /// a name in both lists uses the lady palette colour.
        /// </summary>
        static Color Swatch(string value)
        {
            int lady = System.Array.IndexOf(LadyApparelColours.Names, value);
            return lady < 0 ? OutfitPalette.Swatch(value) : LadyApparelColours.Palette[lady];
        }

        public static JObject Draw(JObject preview)
        {
            // A missing outfitColors or backpack entry reads as "Original", which is drawn without
            // a swatch.
            string main = (string)preview["outfitColors"]?["backpack"] ?? Main[0];
            string picked = CreationSlider.Draw("Backpack colour", main, Main,
                null, main == Main[0] ? null : (Color?)Swatch(main), null, null);
            if (picked != main)
            {
                preview = CreationOutfitColors.WithColor(preview, "backpack", picked);
            }

            string trim = (string)preview["outfitColors"]?["backpackTrim"] ?? Trim[0];
            picked = CreationSlider.Draw("Backpack trim", trim, Trim, null, null, null, null);
            if (picked != trim)
            {
                // The choice "Match main colour" is saved as "Original".
                preview = CreationOutfitColors.WithColor(preview, "backpackTrim",
                    picked == Trim[0] ? "Original" : picked);
            }
            GUILayout.Label("Trim: leather straps and edging. Metal keeps its original colour.", DialogTheme.Small);
            return preview;
        }
    }
}
