// Stands in for the game server: developer quest testing ("developer-tests"), switched on for the accounts
// named in data/developers.txt (one username a line); without the file nobody has it. Preparing a quest
// keeps the Keeper's save aside first; finishing the test restores it.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private void RegisterDeveloperTests()
        {
            gets["developer-tests"] = call =>
            {
                var keeper = Selected(call);
                if (!Developer(keeper.Owner)) throw new ApiError(403, "Developer access is unavailable.");
                var list = new JArray(quests["chains"].Select(c => new JObject { ["id"] = c["id"], ["title"] = c["title"], ["level"] = c["minLevel"] ?? 1 }));
                return new JObject { ["quests"] = list, ["status"] = DeveloperTesting(keeper) };
            };
            posts["developer-tests"] = DeveloperTest;
        }

        private bool Developer(Account account) => File.Exists(developers) &&
            File.ReadAllLines(developers).Any(line => string.Equals(line.Trim(), account.Username, StringComparison.OrdinalIgnoreCase));

        private JObject DeveloperTesting(Keeper keeper) =>
            new JObject { ["allowed"] = Developer(keeper.Owner), ["active"] = keeper.Original != null, ["questId"] = keeper.TestQuest };

        private JObject DeveloperTest(Call call)
        {
            var account = SignedIn(call);
            if (!Developer(account)) throw new ApiError(403, "Developer access is unavailable.");
            switch (call.Text("command"))
            {
                case "create-resurrection-keepers":
                    TestKeepers(account, ("Vampire Rez Test", 16, "vampire"), ("Lycan Rez Test", 16, "lycan"));
                    return new JObject { ["created"] = true };
                case "create-reveal-keeper":
                    TestKeepers(account, ("Reveal Quest Test", 15, null));
                    return new JObject { ["created"] = true };
            }
            var keeper = Writing(call);
            switch (call.Text("command"))
            {
                case "prepare":
                    var chain = quests["chains"].FirstOrDefault(c => (string)c["id"] == call.Text("questId")) ?? throw new ApiError(422, "There is no such quest.");
                    int level = call.Int("level");
                    if (level < ((int?)chain["minLevel"] ?? 1) || level > 60) throw new ApiError(422, "Choose a level from the quest's minimum to 60.");
                    keeper.Original = keeper.Original ?? (JObject)keeper.State.DeepClone();
                    keeper.TestQuest = (string)chain["id"];
                    keeper.State["xp"] = (level - 1) * (int)rules["xpPerLevel"];
                    // Started from its beginning, as accepting it would.
                    Section(keeper.State, "questProgress")[keeper.TestQuest] = new JObject
                    {
                        ["run"] = 1, ["startedAt"] = NowMs, ["revision"] = 1,
                        ["done"] = new JArray(chain["steps"][0]["id"]), ["complete"] = false, ["abandoned"] = false
                    };
                    break;
                case "restore":
                case "defeat":
                    if (keeper.Original == null) throw new ApiError(422, "No developer test is active.");
                    if (call.Text("command") == "defeat") { Section(keeper.State, "health")["current"] = 0; break; }
                    keeper.State = keeper.Original;
                    keeper.Original = null; keeper.TestQuest = null;
                    break;
                default:
                    throw new ApiError(400, "Unknown developer test command.");
            }
            var reply = Saved(keeper, true, Quests(keeper));
            reply["recipeCatalog"] = Recipes();
            return reply;
        }

        /// <summary>New Keepers in the account's own town at a level, with an allegiance where named.</summary>
        private void TestKeepers(Account account, params (string name, int level, string faction)[] made)
        {
            var free = Enumerable.Range(1, 8).Select(n => n.ToString()).Where(s => account.Keepers.All(k => k.Slot != s)).ToList();
            if (free.Count < made.Length) throw new ApiError(422, "Free " + made.Length + " Keeper slots first.");
            for (int i = 0; i < made.Length; i++)
            {
                var state = (JObject)rules["starter"].DeepClone();
                state["character"] = "male"; state["characterName"] = made[i].name;
                state["xp"] = (made[i].level - 1) * (int)rules["xpPerLevel"];
                if (made[i].faction != null) state["keeperAllegiance"] = new JObject { ["faction"] = made[i].faction };
                account.Keepers.Add(new Keeper { Owner = account, Slot = free[i], Town = "own", State = state });
            }
        }
    }
}
