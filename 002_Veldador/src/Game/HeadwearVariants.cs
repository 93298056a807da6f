/*
 * Maps headwear ids to Resources assets. Shelf ids and their prefab names translate both ways, and
 * any unknown id becomes "standard", which has no asset.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Resolves headwear selections to their loaded headwear assets.</summary>
    public static class HeadwearVariants
    {
        public static readonly string[] Ids =
        {
            "feather-top-black", "feather-top-gray", "gothic-plume-black", "broad-felt-black",
            "broad-felt-gray", "flat-cap-black", "flat-cap-gray", "cloche-black", "plain-top-black",
            "plain-top-gray", "bonnet-black", "riding-bow-black"
        };
        internal static string ShelfPrefab(string id) => id switch
        {
            "tall-top-hat" => "BlackTopHat",
            "slim-top-hat" => "SlimTopHat",
            "victorian-feather-hat" => "FemaleVictorianHat",
            _ => null
        };
        internal static string ShelfStyle(string prefab) => prefab switch
        {
            "BlackTopHat" => "tall-top-hat",
            "SlimTopHat" => "slim-top-hat",
            "FemaleVictorianHat" => "victorian-feather-hat",
            _ => null
        };
        /// <summary>
        /// Null, empty or unlisted ids give "standard". Listed ids and shelf ids pass through
        /// unchanged.
        /// </summary>
        public static string Normalize(string id) => ShelfPrefab(id) != null || Array.IndexOf(Ids, id) >= 0 ? id : "standard";

        /// <summary>
        /// Loads from "Headwear/" plus the id and a -female or -male suffix. A shelf id such as
        /// tall-top-hat becomes Headwear/tall-top-hat-male.
        /// </summary>
        public static SylelixHeadwear Fit(string id, bool female) =>
            Normalize(id) == "standard" ? null
                : Resources.Load<SylelixHeadwear>("Headwear/" + id + (female ? "-female" : "-male"));
    }
}
