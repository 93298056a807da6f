/*
 * Loads gem icons and cut meshes from Resources under "Moonshards/" and caches them by effect
 * name. Anything after a '~' is ignored, so every variant of an effect shares one asset.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Veldador.Game;
using UnityEngine;

namespace Veldador.Workshop
{
    /// <summary>Owns Mooncraft's authored rendered and vector-mesh gem data.</summary>
    public static class MoonshardVisuals
    {
        private static readonly Dictionary<string,Texture2D> icons=new();
        private static readonly Dictionary<string,Mesh> meshes=new();

        public static Texture2D Icon(string effect)
        {
            // "ember~2" becomes "ember"; a null result is cached too, so a missing asset is not
            // loaded again.
            if(string.IsNullOrEmpty(effect))return null;effect=effect.Split('~')[0];
            return icons.TryGetValue(effect,out var image)?image:icons[effect]
                =Resources.Load<Texture2D>("Moonshards/"+effect);
        }

        public static Mesh Cut(string effect)
        {
            if(string.IsNullOrEmpty(effect))return null;effect=effect.Split('~')[0];
            return meshes.TryGetValue(effect,out var mesh)?mesh:meshes[effect]
                =Resources.Load<Mesh>("Moonshards/"+effect);
        }
    }
}
