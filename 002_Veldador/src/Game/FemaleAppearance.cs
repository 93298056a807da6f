/*
 * Defines the allowed female appearance choices and encodes a pick as a dash-separated id,
 * "style-hair-top-sleeves" plus an optional "-tattoos". Id builds an id and checks it through
 * Parse, Label turns option values into menu text, and Top loads the texture for a top colour.
 * FemaleCreationOptions holds the current picks, lets CreationSlider edit them and produces the id
 * when asked.
 */
using System;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Separated female appearance parts: hair, top, sleeve length, and optional body art.</summary>
    public static class FemaleAppearance {
        public static readonly string[] Hair = { "black", "blue", "red", "blonde" };
        public static readonly string[] Tops = { "black", "white", "blue", "red", "burgundy", "pink" };
        public static readonly string[] Sleeves = { "lace", "bare" };
        public static readonly string[] Tattoos = { "none", "tattoos" };
        public const string Default = "style-black-white-lace";
        const string Folder = "KeeperSelection/FemaleAppearance/";
        /// <summary>
        /// The outputs are set to the defaults before checking, so callers get black/white/lace
        /// even when false is returned. The tattoo flag is checked but not returned. For example,
        /// "style-red-pink-bare-tattoos" yields red, pink, bare and true. A null id splits into one
        /// part and fails.
        /// </summary>
        public static bool Parse(string id, out string hair, out string top, out string sleeves) {
            hair = "black"; top = "white"; sleeves = "lace";
            var parts = (id ?? "").Split('-');
            if ((parts.Length != 4 && parts.Length != 5)
                || parts.Length == 5 && parts[4] != "tattoos"
                || parts[0] != "style" || Array.IndexOf(Hair, parts[1]) < 0
                || Array.IndexOf(Tops, parts[2]) < 0 || Array.IndexOf(Sleeves, parts[3]) < 0) return false;
            hair = parts[1]; top = parts[2]; sleeves = parts[3]; return true;
        }
        public static string Id(string hair, string top, string sleeves, string tattoos = "none") {
            if (Array.IndexOf(Tattoos, tattoos) < 0) throw new ArgumentException("Unknown tattoo choice");
            // Only "tattoos" adds a fifth part; "none" adds nothing, so Default has four parts.
            string id = "style-" + hair + "-" + top + "-" + sleeves + (tattoos == "tattoos" ? "-tattoos" : "");
            // Parse rejects any hair, top or sleeve value outside the arrays, so a bad combination
            // throws here instead of returning an id.
            if (!Parse(id, out _, out _, out _)) throw new ArgumentException("Unknown female appearance");
            return id;
        }
        /// <summary>
        /// Four values get custom wording. Any other value is shown with its first letter
        /// capitalised, so "burgundy" becomes "Burgundy".
        /// </summary>
        public static string Label(string value) => value == "none" ? "No tattoos" : value == "lace" ? "Yes — lace"
            : value == "bare" ? "No — sleeveless" : value == "pink" ? "Rose pink" : char.ToUpperInvariant(value[0]) + value.Substring(1);
        /// <summary>
        /// Pink comes from the appearance folder as "RosePink", and black maps to the
        /// "victorian-black-dress" outfit texture. Any other top loads "victorian-&lt;top&gt;" from
        /// the outfits folder.
        /// </summary>
        public static Texture2D Top(string top) => top == "pink" ? Load("RosePink") : Resources.Load<Texture2D>("KeeperSelection/FemaleOutfits/victorian-" + (top == "black" ? "black-dress" : top));
        static Texture2D Load(string name) => Resources.Load<Texture2D>(Folder + name);
    }

    public sealed class FemaleCreationOptions {
        /// <summary>
        /// These starting values match Default, which is "style-black-white-lace" with no tattoos.
        /// </summary>
        string hair = "black", top = "white", sleeves = "lace", tattoos = "none";
        /// <summary>
        /// Computed on each read, so it throws if a field ever holds a value outside the option
        /// arrays.
        /// </summary>
        public string Id => FemaleAppearance.Id(hair, top, sleeves, tattoos);
        public void Reset() { hair = "black"; top = "white"; sleeves = "lace"; tattoos = "none"; }
        /// <summary>
        /// The body page (clothing false) edits hair and body art, and the clothing page edits only
        /// sleeves. The top keeps its current value on both pages.
        /// </summary>
        public void Draw(bool clothing) {
            if (!clothing) {
                hair = CreationSlider.Draw("Hair color", hair, FemaleAppearance.Hair, FemaleAppearance.Label);
                tattoos = CreationSlider.Draw("Body art", tattoos, FemaleAppearance.Tattoos, FemaleAppearance.Label);
            } else {
                sleeves = CreationSlider.Draw("Sleeves", sleeves, FemaleAppearance.Sleeves, FemaleAppearance.Label);
            }
        }
    }
}
