/*
 * Lists the female outfit ids with display names at matching indices, and loads the texture for a
 * known id.
 */
using System;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Female outfit textures by id.</summary>
    public static class FemaleVictorianOutfits {
        public static readonly string[] Ids = { "victorian-burgundy", "victorian-blue", "victorian-white", "victorian-red",
            "victorian-blue-pants", "victorian-white-pants", "victorian-red-pants", "victorian-black-dress" };
        public static readonly string[] Names = { "Burgundy top / black skirt", "Blue top / black skirt", "Ivory top / black skirt", "Red top / black skirt",
            "Blue top / black skirt (alternate)", "Ivory top / black skirt (alternate)", "Red top / black skirt (alternate)", "Black lace top / black skirt" };
        /// <summary>
        /// An unknown id returns null. The "-pants" suffix is removed, so "victorian-blue-pants"
        /// loads the same texture as "victorian-blue".
        /// </summary>
        public static Texture2D Texture(string id) => Array.IndexOf(Ids, id) < 0 ? null : Resources.Load<Texture2D>("KeeperSelection/FemaleOutfits/" + id.Replace("-pants", ""));
    }
}
