using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>One reusable answer to whether a placed objective can be used here.</summary>
    internal static class WorldQuestReach {
        internal static bool Contains(Vector3 player, Vector3 target, JToken step) {
            Vector3 relative = player - target;
            Vector2 flat = new Vector2(relative.x, relative.z);
            // Only horizontal distance is limited here; the squared bound is about 2.9 units.
            if (flat.sqrMagnitude > 8.42872f) return false;
            // Outside companion dwellings skip the height test; other targets need the player
            // within 2.5 units vertically.
            return (string)step?["target"]?["scene"] == "outside" && !string.IsNullOrEmpty((string)step?["target"]?["companionDwelling"]) || Mathf.Abs(relative.y) < 2.5f;
        }
    }
}
