/*
 * Ranks quest chains for automatic tracking. Each chain is scored by how local its objectives are,
 * its category, whether its minimum level exceeds the player's level, its level gap, and finally
 * its id. Locality depends on the saved scene, the current place reported by KeeperHud and the
 * registered wildlife zones.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

/// <summary>
/// Calculates Auto from persisted quest progress and discovered mapped
/// encounters. It never consults the HUD's displayed quest, so switching
/// from a manual choice lands on this calculated recommendation.
/// </summary>
internal static class QuestAutoTrackingOrder
{
    /// <summary>
    /// Keys apply in order, and ties fall to the next key. At player level 5, chains with minLevel
    /// 4 and 7 in the same area and category sort 4 first (not above level, gap 1). A missing
    /// minLevel counts as 1. The query is lazy, but the place and scene are read when Order is
    /// called.
    /// </summary>
    internal static IEnumerable<JObject> Order(IEnumerable<JObject> chains, JObject state, int level, JObject wildlife)
    {
        string place = KeeperHud.CurrentPlace;
        string scene = (string)state?["scene"];
        return chains.Select(chain => new { Chain = chain,
            Area = Area(chain, scene, place, wildlife), Category = Category(chain),
            Level = (int?)chain["minLevel"] ?? 1 })
            .OrderBy(row => row.Area).ThenBy(row => row.Category).ThenBy(row => row.Level > level)
            .ThenBy(row => Math.Abs(level - row.Level)).ThenBy(row => (string)row.Chain["id"], StringComparer.Ordinal)
            .Select(row => row.Chain);
    }

    /// <summary>
    /// Unknown categories sort after the three named ones.
    /// </summary>
    private static int Category(JObject chain) => QuestMarkerStyle.Category(chain) switch
    { "campaign" => 0, "regular" => 1, "special" => 2, _ => 3 };

    /// <summary>
    /// The chain's area is its best step: 0 for a ready step with a local target, 1 for an
    /// unfinished local step, and 2 otherwise. A chain without a steps array, or with an empty one,
    /// gets 2.
    /// </summary>
    private static int Area(JObject chain, string scene, string place, JObject wildlife) => chain["steps"] is not JArray steps ? 2
        : steps.Cast<JObject>().Select(step => {
            bool ready = QuestPriority.Ready(new NpcQuestEntries.Entry { Chain = chain, Step = step });
            bool target = false;
            var marker = step["target"] as JObject;
            if (marker is not null && (string)marker["scene"] == scene)
            {
                // Outside any "outside" scene, a matching scene is enough. Outside, the step needs
                // x and y and a named place other than Wilderness, and the place at its position
                // must match, ignoring case.
                if (scene != "outside") target = true;
                else if (marker["x"] is not null && marker["y"] is not null
                    && !string.IsNullOrEmpty(place) && place != "Wilderness")
                    target = string.Equals(KeeperHud.QuestPlaceAt(WorldQuestEntries.Position(step)),
                        place, StringComparison.OrdinalIgnoreCase);
            }
            // An unfinished hunt objective counts as local when its
            // registered wildlife zone lies in the current district.
            if (!ready && scene == "outside" && !string.IsNullOrEmpty(place) && place != "Wilderness")
            {
                foreach (var zone in wildlife?["zones"] as JArray ?? new JArray())
                {
                    // A zone applies when either a "hunt" step's chain id matches the zone's
                    // questId, or a "wildlife-hunt" step's zoneId matches the zone's id.
                    if ((string)step["type"] != "hunt" || (string)zone["questId"] != (string)chain["id"])
                        if ((string)step["type"] != "wildlife-hunt" || (string)zone["id"] != (string)step["wildlife"]?["zoneId"])
                            continue;
                    if (zone["x"] is not null && zone["z"] is not null)
                        target |= string.Equals(KeeperHud.QuestPlaceAt(new Vector3(-(float)zone["x"], 0f, (float)zone["z"])),
                            place, StringComparison.OrdinalIgnoreCase);
                }
            }
            // A local target scores 0 when ready and 1 when not; a step without one scores 2.
            return target ? !ready ? 1 : 0 : 2;
        }).DefaultIfEmpty(2).Min();
}
