using Veldador.UI;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;

namespace Veldador.Game
{
/// <summary>Moth's meeting is performed by the overworld cat; its longer journey remains a quest-only cat.</summary>
internal static class MothQuestCompanion
{
    /// <summary>
    /// A null step or a missing target yields a null id, so this returns false.
    /// </summary>
    internal static bool IsMeeting(JObject step) => (string)step?["target"]?["id"] == "moth";
    /// <summary>Active A Warm Place to Land is the only time Moth escorts the player after their meeting.</summary>
    internal static JToken Escort(JObject catalog)
    {
        var chainArray = catalog?["chains"] as JArray;
        var chain = chainArray?.OfType<JObject>().FirstOrDefault(c => (string)c["id"] == "veldador-a-warm-place-to-land");
        var progress = chain?["progress"] as JObject;
        // Moth escorts only while the chain has progress and is neither complete nor abandoned.
        if (progress == null || (bool?)progress["complete"] == true || (bool?)progress["abandoned"] == true) return null;
        var stepArray = chain["steps"] as JArray ?? new JArray();
        // The chain must still have a step aimed at Moth's dwelling; otherwise no escort is given.
        if (!stepArray.Any(s => (string)s["target"]?["companionDwelling"] == "Moths House")) return null;
        return new JObject { ["kind"] = "cat", ["name"] = "Moth" };
    }
}
}
