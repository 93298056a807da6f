/*
 * Gates combat for story-encounter NPCs on the "wolfQuest" state. ActiveEnemy, while the stage is
 * "active" or "slain", finds the chain named by questId and its hunt step named by stepId, and
 * returns that step's enemy object. CanStart always allows NPCs that are not story encounters. A
 * story NPC may start combat only when the stage is "active" and the enemy's npcId equals the
 * NPC's id.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    /// <summary>A story encounter NPC may only start combat while the active hunt step targets it.</summary>
    public static class NpcStoryEncounter
    {
        public static bool Enabled(JObject npc) =>
            (bool?)npc?["encounter"]?["enabled"] == true && (bool?)npc?["encounter"]?["storyEncounter"] == true;

        public static JObject ActiveEnemy(JObject state, JObject quests)
        {
            JToken hunt = state?["wolfQuest"];
            string stage = (string)hunt?["stage"];
            // A "slain" stage still resolves the enemy, but CanStart also requires "active".
            if (stage != "active" && stage != "slain") return null;
            JObject chain = (quests?["chains"] as JArray)?.OfType<JObject>()
                .FirstOrDefault(c => (string)c["id"] == (string)hunt["questId"]);
            return (chain?["steps"] as JArray)?.OfType<JObject>()
                .FirstOrDefault(s => (string)s["type"] == "hunt" && (string)s["id"] == (string)hunt["stepId"])
                ?["enemy"] as JObject;
        }

        public static bool CanStart(JObject npc, JObject state, JObject quests) =>
            !Enabled(npc) || (string)state?["wolfQuest"]?["stage"] == "active" && (string)ActiveEnemy(state, quests)?["npcId"] == (string)npc["id"];
    }
}
