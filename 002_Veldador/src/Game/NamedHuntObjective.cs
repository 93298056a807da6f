/*
 * Builds a map marker and player instructions for the hunt step of a quest chain. Steps that name
 * an enemy NPC use the step's own target object. Other hunt steps use the wildlife zone whose
 * questId equals the chain id, placed at a live animal from that zone when one exists.
 * Instructions returns null whenever Target does, so both stay in step.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
/// <summary>Tracks Farewell at Dawn's necessary corpse as a live wilderness patrol while keeping named encounters exact.</summary>
internal static class NamedHuntObjective
{
    internal static JObject Target(JObject chain, JObject step, GameFlow flow)
    {
        var entry = new NpcQuestEntries.Entry { Chain = chain, Step = step };
        // Offers, non-hunt steps and a missing flow get no marker.
        if (entry.Offer || (string)step["type"] != "hunt" || flow == null) return null;
        if (step["enemy"]?["npcId"] != null) return step["target"] as JObject;
        foreach (JObject source in flow.session.Wildlife?["zones"] as JArray ?? new JArray())
        {
            if ((string)source["questId"] != (string)chain["id"]) continue;
            // Zone coordinates are the fallback: x 10 and z 4 become (-10, 0, 4).
            Vector3 position = new Vector3(-(float)source["x"], 0, (float)source["z"]);
            var pack = flow.GetComponent<TownWildlife>();
            if (pack != null) foreach (var beast in pack.Animals)
                if ((string)beast.Habitat.Data["id"] == (string)source["id"]) { position = beast.GroundPosition; break; }
            // The position is converted back to map units by negating x and scaling by 31, so
            // (-10, 0, 4) becomes x 310 and y 124.
            return new JObject { ["id"] = source["id"], ["label"] = (string)source["name"] + " · patrol area", ["scene"] = "outside",
                ["x"] = -position.x * 31f, ["y"] = position.z * 31f };
        }
        return null;
    }
    internal static string Instructions(JObject chain, JObject step, GameFlow flow)
    {
        if (Target(chain, step, flow) == null) return null;
        if (step["enemy"]?["npcId"] != null) return "Follow the tracked marker to " + (string)step["enemy"]["name"] +
            ". Join the encounter while this objective is active. Completion is recorded after the configured outcome; no loot click is required.";
        return "Track this story to locate the patrol on the map. Help defeat the wolf, then loot its remains to advance. " +
            "If it has already been killed, wait for its 60-second respawn. A kill before accepting this objective does not count.";
    }
}
}
