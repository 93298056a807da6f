using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    /// <summary>Filters and orders journal quests by independent progression flags.</summary>
    static class JournalEntries
    {
        /// <summary>Returns open quests that match an optional category.</summary>
        public static List<JObject> ForCategory(JArray chains, string category = "all")
            => chains.OfType<JObject>().Where(chain =>
                        chain["progress"] is JObject progress
                        && (bool?)progress["complete"] != true
                        && (bool?)progress["abandoned"] != true)
                    .Where(chain => category == "all" ||
                        QuestMarkerStyle.Category(chain) == category)
                    .OrderByDescending(QuestPriority.Ready)
                    .ThenBy(QuestPriority.Rank)
                    .ThenByDescending(chain =>
                        (double?)(chain["progress"] as JObject)?["startedAt"] ?? 0)
                    .ToList();

        /// <summary>Uses the server's quest id; chainId remains a compatibility fallback.</summary>
        public static string Key(JObject chain)
            => (string)(chain["id"] ?? chain["chainId"]);
    }
}
