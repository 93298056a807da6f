// Stands in for the game server: the catalog reads (quests, recipes, villagers, wildlife,
// gathering, planters and grills, home projects, rain), each shaped from data/*.json and the
// selected Keeper's save.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private void RegisterCatalogs()
        {
            gets["quests"] = call => Quests(Selected(call));
            gets["recipes"] = call => { Selected(call); return Recipes(); };
            gets["quests-publication"] = call => { Selected(call); return new JObject { ["publicationRevision"] = quests["publicationRevision"] }; };
            gets["unity-gathering"] = Gathering;
            gets["unity-npcs"] = call => Villagers(call);
            posts["npc-routes"] = HoldVillager;
            gets["unity-wildlife"] = call =>
            {
                Selected(call);
                return new JObject
                {
                    ["version"] = 1, ["revision"] = 1, ["contentKey"] = "stand-in-1", ["combatVersion"] = 1,
                    ["zones"] = townData["wildlife"].DeepClone(), ["respawnZones"] = townData["respawnZones"].DeepClone(), ["serverNow"] = NowMs
                };
            };
            gets["unity-provisioning"] = call =>
            {
                var keeper = Selected(call);
                return new JObject
                {
                    ["objects"] = townData["provisioning"].DeepClone(), ["food"] = townData["food"].DeepClone(),
                    ["garden"] = townData["garden"].DeepClone(), ["sharedGarden"] = Garden(keeper),
                    ["gardenScope"] = "keeper-town", ["serverNow"] = NowMs
                };
            };
            gets["garden-state"] = call => new JObject { ["sharedGarden"] = Garden(Selected(call)), ["serverNow"] = NowMs };
            gets["home-projects"] = call => Home(Selected(call));
            // One rain zone is published, revision 1, over the town square.
            gets["unity-rain-revision"] = call => { Selected(call); return new JObject { ["version"] = 1, ["revision"] = 1 }; };
            gets["unity-rain"] = call =>
            {
                Selected(call);
                return new JObject
                {
                    ["version"] = 1, ["revision"] = 1,
                    ["document"] = new JObject { ["format"] = "veldador-rain-zones", ["version"] = 1, ["coordinates"] = "unity-world-xz", ["zones"] = townData["rain"].DeepClone() }
                };
            };
        }

        /// <summary>
        /// Each chain with this Keeper's progress; its steps list only what is current: the first
        /// step while it is offered, the first step not yet done while it runs, none once complete.
        /// </summary>
        private JObject Quests(Keeper keeper)
        {
            var chains = new JArray();
            foreach (JObject chain in quests["chains"])
            {
                var view = (JObject)chain.DeepClone();
                var steps = (JArray)view["steps"];
                var progress = keeper.State["questProgress"]?[(string)chain["id"]] as JObject;
                view["progress"] = progress?.DeepClone();
                var done = progress?["done"]?.Values<string>().ToList();
                var current = progress == null ? steps.First : (bool?)progress["complete"] == true ? null
                    : steps.FirstOrDefault(s => !done.Contains((string)s["id"]));
                view["steps"] = current == null ? new JArray() : new JArray(current);
                // A step's pickups lie in the world only while that step is current.
                if (view["pickups"] is JArray pickups)
                    view["pickups"] = new JArray(pickups.Where(p => progress != null && (string)p["stepId"] == (string)current?["id"]).Select(p =>
                    {
                        p["chainId"] = chain["id"]; p["run"] = progress["run"]; p["questPickup"] = true;
                        return p;
                    }));
                view.Remove("rewards");
                chains.Add(view);
            }
            return new JObject { ["publicationRevision"] = quests["publicationRevision"], ["chains"] = chains, ["developerTesting"] = DeveloperTesting(keeper) };
        }

        private JObject Recipes() => new JObject { ["recipes"] = recipes["recipes"].DeepClone() };

        private JObject Gathering(Call call)
        {
            Selected(call);
            var reply = new JObject
            {
                ["mode"] = Shared(call.Session) ? "shared" : "solo",
                ["patches"] = townData["patches"].DeepClone(), ["serverNow"] = NowMs,
                ["soloCooldownMs"] = rules["gatherCooldownMs"], ["interactionMetres"] = rules["gatherMetres"],
                ["dungeons"] = new JObject { ["cinder-hollows"] = new JObject { ["bossVersion"] = 1 } }
            };
            return reply;
        }

        private JObject Villagers(Call call)
        {
            Selected(call);
            var place = TownOf(call.Session);
            double now = NowS;
            foreach (var held in place.NpcClocks.Properties().ToList())
                if ((double)held.Value["until"] < now) held.Remove();
            var clocks = (JObject)place.NpcClocks.DeepClone();
            foreach (var fight in place.NpcFights.Properties().Where(f => (double)f.Value["expires"] > now))
            {
                if (!(clocks[fight.Name] is JObject clock)) clocks[fight.Name] = clock = new JObject { ["until"] = fight.Value["expires"] };
                clock["combat"] = fight.Value.DeepClone();
            }
            return new JObject
            {
                ["npcs"] = townData["npcs"].DeepClone(), ["now"] = now, ["revision"] = 1,
                ["interactionMetres"] = rules["npcMetres"], ["clocks"] = clocks
            };
        }

        /// <summary>A held villager stays at its post for a few seconds, renewed by the client.</summary>
        private JObject HoldVillager(Call call)
        {
            Selected(call);
            string id = call.Text("id");
            if (!townData["npcs"].Any(n => (string)n["id"] == id)) throw new ApiError(422, "There is no such villager.");
            var clocks = TownOf(call.Session).NpcClocks;
            double now = NowS;
            if (call.Text("command") == "hold")
                clocks[id] = new JObject { ["key"] = "post", ["offset"] = 0, ["held"] = now, ["until"] = now + 12 };
            else if (call.Text("command") == "release") clocks.Remove(id);
            else throw new ApiError(400, "Unknown route command.");
            return new JObject { ["clocks"] = clocks.DeepClone(), ["now"] = now };
        }

        private static JObject Garden(Keeper keeper) =>
            new JObject { ["beds"] = keeper.State["gardening"]?["beds"]?.DeepClone() ?? new JObject() };

        private JObject Home(Keeper keeper)
        {
            var owned = keeper.State["home"]?["owned"]?.Values<string>().ToList() ?? new System.Collections.Generic.List<string>();
            var projects = new JArray();
            var offers = new JObject();
            foreach (JObject project in townData["homeProjects"])
            {
                var row = (JObject)project.DeepClone();
                bool done = owned.Contains((string)project["id"]);
                bool affordable = Count(keeper.State, "coins") >= (int)project["coins"] &&
                    ((JObject)project["needs"]).Properties().All(p => Count(keeper.State, p.Name) >= (int)p.Value);
                row["owned"] = done; row["offerPending"] = !done && project["offer"] != null;
                if ((bool)row["offerPending"]) offers[(string)project["id"]] = project["offer"].DeepClone();
                row["blocker"] = done || affordable ? "" : "Gather the coins and materials first.";
                projects.Add(row);
            }
            return new JObject { ["projects"] = projects, ["offers"] = offers };
        }
    }
}
