using UnityEngine;

namespace Veldador.Game; // Keyboard-M-only map scope: map-authored Building_* meshes, not character or lot-specific hand picks.

public static class MapRenderScope
{
    static readonly string[] Buildings = { "house", "building", "manor", "bakery", "workshop", "smith", "chapel", "church", "tavern", "mill", "store", "warehouse", "hall", "gate", "tower", "bridge", "wall", "estate", "cottage", "roof", "shop", "water", "home", "inn", "mountain", "cliff" };
    static readonly string[] Excluded = { "tree", "bush", "grass", "fern", "flower", "lamp", "lantern", "sign", "fence", "barrier", "chair", "bench", "npc", "wildlife", "preview" };
    // The baked source entities are named Building_01_A... Building_07_B_05_D.
    // Do not emit one draw record for every individual lot-authored table/
    // window/platform mesh, or the public-world frame collapses on mobile.
    public static bool Allows(Renderer renderer)
    {
        // Skinned or animated renderers, such as characters, never reach the map.
        if (renderer is not MeshRenderer || renderer.GetComponentInParent<Animator>()) return false;
        // The whole ancestor path is matched in lower case, so a parent's name can admit or
        // exclude a child.
        var path = ""; for (var t = renderer.transform; t; t = t.parent) path += "/" + t.name.ToLowerInvariant();
        // Exclusions are checked first and win over any building word in the same path.
        foreach (var value in Excluded) if (path.Contains(value)) return false;
        foreach (var value in Buildings) if (path.Contains(value)) return true;
        return false;
    }
}
