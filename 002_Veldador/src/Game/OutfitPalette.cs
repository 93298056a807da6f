/*
 * Holds the outfit palette data, parsed once from a resource, and resolves palette names to
 * colours. Choices lists the selectable names for a sex and slot, with "Original" first, and
 * caches the result. NpcOutfitColors stores one string per slot: Any reports whether something is
 * set, and Export keeps only the values that pass the palette checks.
 */
using System.Collections.Generic;
using System.Linq;
using JObject = Newtonsoft.Json.Linq.JObject;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Acquired apparel names keep their rendered source swatch. The fitting
    /// wardrobes still draw their traceable `outfit-palette.json` swatches.
    /// </summary>
    public static class OutfitPalette
    {
        static readonly JObject Data =
            JObject.Parse(Resources.Load<TextAsset>(
                "KeeperSelection/outfit-palette").text);
        /// <summary>
        /// Cache keyed by sex and slot joined together, for example "femalehat".
        /// </summary>
        static readonly Dictionary<string, string[]> Options =
            new Dictionary<string, string[]>();

        public static readonly string[] Female = {
            "dress", "dressPattern", "dressOpacity", "dressLace",
            "parasolPattern", "parasolOpacity", "blouse", "laceSleeves",
            "parasol", "corset", "corsetOpacity", "hat", "gloves", "belt", "boots"
        };
        public static readonly string[] Male = {
            "shirt", "hat", "jacket", "gloves", "belt", "boots", "pants", "shoes"
        };

        public static string[] Choices(bool female, string slot)
        {
            var sex = female ? "female" : "male";
            var key = sex + slot;
            if (!Options.TryGetValue(key, out var choices))
                Options[key] = choices = new[] { "Original" }.
                    Concat(Data[sex][slot].Values<string>()).ToArray();
            return choices;
        }

        /// <summary>
        /// "Crimson" and "Navy" come from LadyApparelColours; other names are either a "#" hex
        /// string or a key in the palette's colors table, and anything unparseable gives white.
        /// </summary>
        public static Color Swatch(string name)
        {
            if (name == "Crimson") return LadyApparelColours.Palette[6];
            if (name == "Navy") return LadyApparelColours.Palette[3];
            var hex = name.StartsWith("#") ? name :
                (string)Data["colors"][name];
            return ColorUtility.TryParseHtmlString(hex, out var color) ?
                color : Color.white;
        }
    }

    /// <summary>A keeper's private apparel without losing authored details.</summary>
    [System.Serializable]
    public sealed class NpcOutfitColors
    {
        public string jacket, shirt, blouse, laceSleeves, parasol, hatOpacity, corsetOpacity;
        public string dressOpacity, dressLace, parasolPattern, parasolOpacity, dressPattern;
        public string dress, corset, hat, gloves, belt, boots, pants, shoes;
        /// <summary>
        /// Lace and patterns count only when set to "Lace" or "Damask"; dressOpacity and
        /// parasolOpacity are not checked.
        /// </summary>
        public bool Any => !string.IsNullOrEmpty(hatOpacity) ||
            !string.IsNullOrEmpty(corsetOpacity) ||
            dressLace == "Lace" || parasolPattern == "Damask" ||
            !string.IsNullOrEmpty(jacket) || dressPattern == "Damask" ||
            !string.IsNullOrEmpty(shirt) ||
            !string.IsNullOrEmpty(blouse) || !string.IsNullOrEmpty(laceSleeves) ||
            !string.IsNullOrEmpty(parasol) ||
            !string.IsNullOrEmpty(dress) || !string.IsNullOrEmpty(corset) ||
            !string.IsNullOrEmpty(hat) || !string.IsNullOrEmpty(gloves) ||
            !string.IsNullOrEmpty(belt) || !string.IsNullOrEmpty(boots) ||
            !string.IsNullOrEmpty(pants) || !string.IsNullOrEmpty(shoes);

        /// <summary>
        /// Only the slots listed for the chosen sex are exported; "Original" sits at index 0 and so
        /// is left out.
        /// </summary>
        public JObject Export(bool female)
        {
            var all = JObject.FromObject(this);
            var result = new JObject();
            foreach (var slot in female ? OutfitPalette.Female : OutfitPalette.Male)
            {
                // Besides palette names, the shirt, blouse, hat, jacket and parasol slots accept a
                // seven-character hex such as "#A0B1C2".
                var allowed = System.Array.IndexOf(
                    OutfitPalette.Choices(female, slot), (string)all[slot]) > 0 ||
                    ((slot == "shirt" || slot == "blouse" || slot == "hat" ||
                      slot == "jacket" || slot == "parasol") &&
                     ((string)all[slot] is string custom && custom.Length == 7 &&
                      custom[0] == '#' &&
                      ColorUtility.TryParseHtmlString(custom, out _)));
                if (allowed) result[slot] = (string)all[slot];
            }
            // Hat opacity is rounded to a multiple of ten: 37 becomes 3.7, then 4, then "40".
            if (!string.IsNullOrEmpty(hatOpacity))
                result["hatOpacity"] =
                    (Mathf.RoundToInt(FabricFinish.Opacity(hatOpacity) / 10f) * 10).ToString();
            return result;
        }
    }
}
