// Stands in for the game server: "quest-command" (accept, restart, advance, pickup, abandon),
// recording each Keeper's progress through the quest chains in data/quests.json.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private JObject QuestCommand(Call call)
        {
            var keeper = Writing(call);
            var state = keeper.State;
            string name = call.Text("command"), chainId = call.Text("chainId"), stepId = call.Text("stepId");
            var chain = quests["chains"].FirstOrDefault(c => (string)c["id"] == chainId) as JObject ?? throw new ApiError(422, "There is no such quest.");
            var steps = (JArray)chain["steps"];
            var all = Section(state, "questProgress");
            var progress = all[chainId] as JObject;
            bool complete = (bool?)progress?["complete"] == true;
            switch (name)
            {
                case "accept":
                case "restart":
                    // Accepting is the conversation of the first step, so that step is done.
                    bool again = name == "restart";
                    if (again ? !(complete && (bool?)chain["repeatable"] == true) : progress != null) throw new ApiError(422, "That quest is not on offer.");
                    if (stepId != (string)steps[0]["id"]) throw new ApiError(422, "Accept the quest where it is offered.");
                    progress = new JObject
                    {
                        ["run"] = ((int?)progress?["run"] ?? 0) + 1, ["startedAt"] = NowMs, ["revision"] = 1,
                        ["done"] = new JArray(stepId), ["complete"] = false, ["abandoned"] = false
                    };
                    all[chainId] = progress;
                    break;
                case "advance":
                case "pickup":
                    if (progress == null || complete) throw new ApiError(422, "That quest is not in progress.");
                    if (call.Int("progressRevision") != (int)progress["revision"]) throw new ApiError(409, "A newer save exists. Reload the server save.");
                    var done = (JArray)progress["done"];
                    var current = (JObject)steps.First(s => !done.Values<string>().Contains((string)s["id"]));
                    if (stepId != (string)current["id"]) throw new ApiError(422, "That is not the current step.");
                    if ((string)current["type"] == "workshop-repair" && Phase(state, (string)current["station"]) < 3)
                        throw new ApiError(422, "Learn this workbench first.");
                    var picked = (current["choices"] as JArray)?.FirstOrDefault(c => (string)c["id"] == call.Text("choice"));
                    if (current["choices"] is JArray choices)
                    {
                        if (picked == null) throw new ApiError(422, "Choose one of the answers.");
                        if (current["batDepartureWarning"] != null && (bool?)call.Body["confirmAllegiance"] != true) throw new ApiError(422, "Confirm your allegiance first.");
                        Section(progress, "choices")[stepId] = call.Text("choice");
                    }
                    Take(state, current["needs"] as JObject);
                    // An allegiance choice sets the Keeper's faction, nature and transformation, with the Lycan coat chosen beside it.
                    if (picked?["allegiance"] is JObject allegiance)
                    {
                        var kept = Section(state, "keeperAllegiance");
                        kept.Merge(allegiance);
                        if (call.Text("lycanCoat") != null) kept["lycanCoat"] = call.Text("lycanCoat");
                    }
                    // Leaving, once its bat departure is confirmed, loses the bat.
                    if ((string)picked?["id"] == "leave" && (bool?)call.Body["confirmBatDeparture"] == true) state["batDeparted"] = true;
                    done.Add(stepId);
                    progress["revision"] = (int)progress["revision"] + 1;
                    break;
                case "abandon":
                    if (progress == null || complete) throw new ApiError(422, "That quest is not in progress.");
                    if (call.Int("progressRevision") != (int)progress["revision"]) throw new ApiError(409, "A newer save exists. Reload the server save.");
                    all.Remove(chainId);
                    if ((string)state["wolfQuest"]?["questId"] == chainId) state.Remove("wolfQuest");
                    break;
                default:
                    throw new ApiError(400, "Unknown quest command.");
            }
            if (progress != null && name != "abandon") Progressed(state, chain, progress);
            var reply = Saved(keeper, true, Quests(keeper));
            reply["claimed"] = true;
            return reply;
        }

        /// <summary>
        /// The last step done completes the chain and pays its rewards; a hunt step next makes the chain the
        /// Keeper's wolf quest, active until the hunt is done.
        /// </summary>
        private void Progressed(JObject state, JObject chain, JObject progress)
        {
            var steps = (JArray)chain["steps"];
            var done = ((JArray)progress["done"]).Values<string>().ToList();
            if (done.Count == steps.Count)
            {
                progress["complete"] = true;
                GiveAll(state, chain["rewards"] as JObject);
            }
            var next = steps.FirstOrDefault(s => !done.Contains((string)s["id"]));
            if ((string)next?["type"] == "hunt") state["wolfQuest"] = new JObject { ["questId"] = chain["id"], ["stepId"] = next["id"], ["stage"] = "active" };
        }
    }
}
