/*
 * Computes a uniform scale for a furnishing model from a per-asset width table loaded once from
 * Resources, or from a fallback width.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game;

/// <summary>Applies the measured home footprints.</summary>
internal static class HomeFurnishingScale
{
    private static JObject catalog;

    internal static float Factor(string asset, Vector3 size, float fallbackWidth)
    {
        catalog ??= JObject.Parse(Resources.Load<TextAsset>("Home/scales").text);
        var width = (float?)catalog["items"]?[asset]?["width"];
        // Listed width 2 with size.x 4 gives 0.5; unlisted, fallback 1.5 with size (3, y, 1) gives
        // 0.5.
        return width is { } value
            ? value / Mathf.Max(0.01f, size.x)
            : fallbackWidth / Mathf.Max(0.01f, size.x, size.z);
    }
}
