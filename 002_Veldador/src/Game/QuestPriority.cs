/*
 * Orders quest chains for display. Chains that have a step ready to turn in come first, then
 * chains sort by category rank: campaign, then regular and unknown categories, then repeatable,
 * then special. It also provides section labels for each category.
 */
using System.Linq;
using Veldador.Game;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    // Quest-priority and category ordering.
    internal static class QuestPriority
    {
        /// <summary>
        /// Listed in the same order as the ranks Rank returns.
        /// </summary>
        internal static readonly string[] Categories = { "campaign", "regular", "repeatable", "special" };

        internal static int Rank(JObject chain) { return Rank(QuestMarkerStyle.Category(chain)); }

        /// <summary>
        /// Any unknown or null category ranks as regular.
        /// </summary>
        internal static int Rank(string category)
        {
            switch (category)
            {
                case "campaign": return 0;
                case "special": return 3;
                case "repeatable": return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Ready means the entry is unlocked, is not an offer, its chain is neither complete nor
        /// abandoned, its step is marked ending, and it has no objectiveBlocker, with blocker
        /// checked as the fallback.
        /// </summary>
        internal static bool Ready(NpcQuestEntries.Entry entry)
        {
            return !entry.Locked && !entry.Offer && (bool?)entry.Chain["progress"]?["complete"] != true &&
                   (bool?)entry.Chain["progress"]?["abandoned"] != true && (bool?)entry.Step?["ending"] == true &&
                   string.IsNullOrEmpty((string)(entry.Step?["objectiveBlocker"] ?? entry.Step?["blocker"]));
        }

        /// <summary>
        /// Builds a temporary entry per step that sets only Chain and Step, so Locked and Offer
        /// keep their defaults.
        /// </summary>
        internal static bool Ready(JObject chain)
        {
            return ((chain["steps"] as JArray) ?? new JArray()).OfType<JObject>().Any(step => Ready(new NpcQuestEntries.Entry
            { Chain = chain, Step = step }));
        }

        internal static System.Linq.IOrderedEnumerable<JObject> Ordered(System.Collections.Generic.IEnumerable<JObject> chains)
        {
            // Sorting descending by a bool puts ready chains first, and ThenBy then applies the
            // category rank within each group.
            return chains.OrderByDescending(Ready).ThenBy(Rank);
        }

        internal static string Label(string category)
        {
            switch (category)
            {
                case "campaign": return "Story quests";
                case "special": return "Special quests";
                case "repeatable": return "Repeatable quests";
                default: return "Regular quests";
            }
        }
    }
}
