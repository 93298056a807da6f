// Stands in for the game server: "workshop-command", each subcommand applying its plain effect
// to the selected Keeper's save (benches, recipes, leather, moonshards, shops, food and garden,
// home, Bell Roads and parish, travel, traversal, gathering).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private readonly Dictionary<string, System.Func<Call, Keeper, JObject>> workshop = new Dictionary<string, System.Func<Call, Keeper, JObject>>();
        private static readonly string[] Stations = { "restoration", "mechanical", "electrical", "occult" };

        private void RegisterCommands()
        {
            posts["workshop-command"] = call =>
            {
                var keeper = Writing(call);
                string name = call.Text("command") ?? "";
                if (!workshop.TryGetValue(name, out var command)) throw new ApiError(400, "Unknown workshop command " + name + ".");
                return command(call, keeper);
            };
            foreach (var step in new[] { "accept", "inspect", "practice" }) workshop[step] = Learn;
            workshop["recipe-start"] = RecipeStart;
            workshop["recipe-stage"] = RecipeStage;
            foreach (var kind in new[] { "leather", "vest", "belt" })
            {
                workshop[kind + "-start"] = Leatherwork;
                foreach (var step in new[] { "clean", "stretch", "cut", "stitch", "finish" }) workshop[kind + "-" + step] = Leatherwork;
            }
            foreach (var name in new[] { "moon-socket", "moon-attune", "moon-fuse", "moon-set", "moon-extract", "moon-reinforce", "moon-split" })
                workshop[name] = Mooncraft;
            workshop["apparel-inspect"] = (call, keeper) => Saved(keeper, false, new JObject { ["apparelOffer"] = Offer(call.Text("sku")) });
            workshop["apparel-buy"] = ApparelBuy;
            workshop["butcher-list"] = (call, keeper) => Saved(keeper, false, new JObject { ["butcher"] = ButcherMenu(call, keeper) });
            workshop["butcher-trade"] = ButcherTrade;
            workshop["gardener-list"] = (call, keeper) => Saved(keeper, false, new JObject { ["gardener"] = GardenerMenu(call, keeper) });
            workshop["gardener-buy"] = GardenerBuy;
            foreach (var prefix in new[] { "salvage-", "recovery-" })
                foreach (var verb in new[] { "list", "sell", "dismantle" }) workshop[prefix + verb] = Salvage;
            workshop["equipment-equip"] = Equip;
            workshop["equipment-unequip"] = Equip;
            workshop["set-hat-style"] = HatStyle;
            workshop["set-skirt-style"] = (call, keeper) => Preference(keeper, "skirtStyle", call.Text("skirtStyle"));
            workshop["travel-form"] = TravelForm;
            workshop["traversal"] = Traversal;
            workshop["solo-gather"] = SoloGather;
            workshop["home-restore"] = HomeRestore;
            workshop["home-offer"] = HomeRestore;
            foreach (var verb in new[] { "list", "deposit-many", "withdraw-many" }) workshop["storage-" + verb] = Storage;
            workshop["food-start"] = FoodStart;
            workshop["food-finish"] = FoodFinish;
            workshop["food-eat"] = FoodEat;
            workshop["garden-plant"] = GardenPlant;
            workshop["garden-harvest"] = GardenHarvest;
            workshop["bell-ring"] = Bell;
            workshop["bell-travel"] = Bell;
            foreach (var verb in new[] { "bind", "begin", "return", "cancel" }) workshop["parish-" + verb] = Parish;
        }

        // ---- workbench learning and recipes ----

        private static int Phase(JObject state, string station) =>
            (int?)state["workshopSkills"]?[station]?["phase"] ?? ((int?)state["benches"]?[station] > 0 ? 3 : 0);

        private static string Station(Call call)
        {
            string station = call.Text("station");
            if (!Stations.Contains(station)) throw new ApiError(400, "Unknown workbench.");
            return station;
        }

        /// <summary>accept, inspect, practice: each moves the bench's learning phase up by one.</summary>
        private JObject Learn(Call call, Keeper keeper)
        {
            string station = Station(call), name = call.Text("command");
            int phase = Phase(keeper.State, station);
            if (phase != System.Array.IndexOf(new[] { "accept", "inspect", "practice" }, name))
                throw new ApiError(422, "That learning step is not the next one.");
            var skill = Section(keeper.State, "workshopSkills");
            skill[station] = new JObject { ["phase"] = phase + 1, ["xp"] = (int?)skill[station]?["xp"] ?? 0 };
            return Saved(keeper, true);
        }

        private JObject Recipe(string id) =>
            recipes["recipes"].FirstOrDefault(r => (string)r["id"] == id) as JObject ?? throw new ApiError(422, "That recipe is not published.");

        private JObject RecipeStart(Call call, Keeper keeper)
        {
            var recipe = Recipe(call.Text("recipeId"));
            var definition = (JObject)recipe["definition"];
            if ((bool?)recipe["unlocked"] != true) throw new ApiError(422, "Learn this pattern through its quest first.");
            if (Phase(keeper.State, (string)definition["station"]) < 3) throw new ApiError(422, "Learn this workbench first.");
            if (keeper.State["crafting"]?["job"] is JObject) throw new ApiError(422, "Finish your saved crafting activity first.");
            var job = new JObject { ["id"] = Next("job"), ["recipeId"] = recipe["id"], ["stage"] = 0, ["prepaid"] = false };
            // The belt pattern is worked on the leather tab, as its own job.
            if ((string)recipe["systemKey"] == "leather-belt") { Take(keeper.State, (JObject)definition["ingredients"]); job["prepaid"] = true; keeper.State["beltwork"] = job; }
            else Section(keeper.State, "crafting")["job"] = job;
            return Saved(keeper, true);
        }

        /// <summary>Each right answer advances the job one stage; the last uses the ingredients and gives the product.</summary>
        private JObject RecipeStage(Call call, Keeper keeper)
        {
            var job = keeper.State["crafting"]?["job"] as JObject ?? throw new ApiError(422, "There is no saved crafting job.");
            if ((string)job["id"] != call.Text("jobId") || (string)job["recipeId"] != call.Text("recipeId") || (int)job["stage"] != call.Int("stage"))
                throw new ApiError(409, "A newer save exists. Reload the server save.");
            var definition = (JObject)Recipe((string)job["recipeId"])["definition"];
            var stages = (JArray)definition["stages"];
            int index = (int)job["stage"];
            if (!Answered((JObject)stages[index], call.Body["answer"])) throw new ApiError(422, "That stage is not finished yet. No materials were used.");
            if (index + 1 < stages.Count) { job["stage"] = index + 1; return Saved(keeper, true); }
            if ((bool?)job["prepaid"] != true) Take(keeper.State, (JObject)definition["ingredients"]);
            GiveAll(keeper.State, (JObject)definition["produces"]);
            ((JObject)keeper.State["crafting"]).Remove("job");
            var benches = Section(keeper.State, "benches");
            benches[(string)definition["station"]] = ((int?)benches[(string)definition["station"]] ?? 0) + 1;
            return Saved(keeper, true);
        }

        private static bool Answered(JObject stage, JToken answer)
        {
            switch ((string)stage["type"])
            {
                case "slider": return answer?.Type == JTokenType.Integer && (int)answer >= (int)stage["min"] && (int)answer <= (int)stage["max"];
                case "parts": return answer is JArray marked && marked.Count > 0;
                case "fitting": return answer is JArray parts && parts.Count == ((stage["activity"]?["parts"] as JArray)?.Count ?? 0);
                default: return answer is JArray ordered && ordered.Values<int>().SequenceEqual(Enumerable.Range(0, ((JArray)stage["labels"]).Count));
            }
        }

        // ---- leatherwork: curing a pelt, the formal hat ("vest") and the belt, three stages each ----

        private JObject Leatherwork(Call call, Keeper keeper)
        {
            string name = call.Text("command"), kind = name.Substring(0, name.IndexOf('-')), step = name.Substring(kind.Length + 1);
            var state = keeper.State;
            if (Phase(state, "restoration") < 3) throw new ApiError(422, "Learn the restoration workbench first.");
            if (step == "start")
            {
                if (kind == "belt") throw new ApiError(422, "Begin the belt from its recipe.");
                if (kind == "vest" && (bool?)state["vestPattern"] != true) throw new ApiError(422, "Learn this pattern first.");
                if (state[kind + "work"] is JObject) throw new ApiError(422, "Finish the saved job first.");
                state[kind + "work"] = new JObject { ["id"] = Next(kind), ["stage"] = 0, ["prepaid"] = false };
                return Saved(keeper, true);
            }
            var job = state[kind + "work"] as JObject ?? throw new ApiError(422, "There is no saved job.");
            if ((string)job["id"] != call.Text("jobId")) throw new ApiError(409, "A newer save exists. Reload the server save.");
            int stage = (int)job["stage"];
            // The step each stage expects, and whether its marks or bindings are right.
            string[] order = kind == "leather" ? new[] { "clean", "stretch", "finish" } : new[] { "cut", "stitch", "finish" };
            if (order[stage] != step) throw new ApiError(422, "That is not the next stage.");
            bool right;
            if (kind == "leather" && stage == 1) right = InRange(call.Body["tension"], 55, 65, 4);
            else if (kind == "vest" && stage == 2) right = InRange(call.Body["straps"], 45, 55, 2);
            else if (kind == "belt" && stage == 2) right = call.Body["fit"]?.Type == JTokenType.Integer && (int)call.Body["fit"] >= 45 && (int)call.Body["fit"] <= 55;
            else
            {
                int count = kind == "leather" || stage == 0 ? 3 : 6;
                var marks = (call.Body[kind == "leather" ? "spots" : "marks"] as JArray)?.Values<int>().OrderBy(i => i).ToList();
                right = marks != null && marks.SequenceEqual(Enumerable.Range(0, count));
            }
            if (!right) throw new ApiError(422, "That stage is not finished yet. No materials were used.");
            if (stage < 2) { job["stage"] = stage + 1; return Saved(keeper, true); }
            var work = (JObject)rules["leatherwork"][kind];
            if ((bool?)job["prepaid"] != true) Take(state, (JObject)work["cost"]);
            GiveAll(state, (JObject)work["produces"]);
            state.Remove(kind + "work");
            return Saved(keeper, true);
        }

        private static bool InRange(JToken values, int low, int high, int count) =>
            values is JArray list && list.Count == count && list.All(v => v.Type == JTokenType.Integer && (int)v >= low && (int)v <= high);

        // ---- moonshards: sockets on armour and pet harnesses, attuning and fusing stones ----

        private static string ShardKey(string effect, int rank) => rank > 1 ? effect + "@" + rank : effect;

        private JArray Sockets(JObject state, string armorId)
        {
            if (armorId == "leatherVest" || armorId?.StartsWith("outfit:") == true)
            {
                // The older leather vest and the Keeper's own outfit ("outfit:weapon:knife") keep their sockets beside the moonshard stock.
                var outfit = Section(Section(state, "mooncraft"), "outfitSockets");
                int count = armorId == "leatherVest" ? 2 : (int?)rules["outfitSockets"][armorId.Split(':')[1]] ?? throw new ApiError(422, "There is no such item.");
                if (!(outfit[armorId] is JArray vest)) outfit[armorId] = vest = new JArray(new object[count]);
                return vest;
            }
            if (armorId != null && armorId.StartsWith("pet-harness:"))
            {
                var parts = armorId.Split(':');
                return state["petHarnesses"]?[parts[1]]?[parts.Length > 2 ? parts[2] : ""]?["sockets"] as JArray
                    ?? throw new ApiError(422, "There is no such harness.");
            }
            return state["armorItems"]?[armorId ?? ""]?["sockets"] as JArray ?? throw new ApiError(422, "There is no such item.");
        }

        private JObject Mooncraft(Call call, Keeper keeper)
        {
            var state = keeper.State;
            var moon = Section(state, "mooncraft");
            var shards = Section(moon, "shards");
            var costs = (JObject)rules["moonshards"];
            if ((bool?)moon["unlocked"] != true) throw new ApiError(422, "Moonshard craft is not unlocked for this Keeper.");
            void TakeShard(string key)
            {
                if (((int?)shards[key] ?? 0) < 1) throw new ApiError(422, "You have no " + key + " stone.");
                shards[key] = (int)shards[key] - 1;
                if ((int)shards[key] == 0) shards.Remove(key);
            }
            void GiveShard(string key) => shards[key] = ((int?)shards[key] ?? 0) + 1;
            void Pay(int coins) => Take(state, new JObject { ["coins"] = coins });
            string name = call.Text("command");
            if (name == "moon-attune")
            {
                string effect = call.Text("effect");
                if (!costs["effects"].Values<string>().Contains(effect)) throw new ApiError(422, "Unknown attunement.");
                Take(state, new JObject { ["moonshards"] = 1, ["coins"] = costs["attuneCoins"] });
                GiveShard(effect);
                return Saved(keeper, true);
            }
            if (name == "moon-fuse")
            {
                string first = call.Text("first"), second = call.Text("second");
                if (first != second) throw new ApiError(422, "Only two stones of the same kind and rank fuse.");
                string effect = first.Split('@')[0];
                int rank = first.Contains("@") ? int.Parse(first.Split('@')[1]) : 1;
                if (rank >= (int)costs["maxRank"]) throw new ApiError(422, "That stone is fully upgraded.");
                Pay(call.Int("quotedCoins"));
                TakeShard(first); TakeShard(first);
                GiveShard(ShardKey(effect, rank + 1));
                return Saved(keeper, true);
            }
            if (name == "moon-split")
            {
                // A bag moonshard is destroyed for 1 Moondust; its bundled gem, if any, goes to the bag.
                string armorId = call.Text("armorId");
                if (!(state["armorItems"]?[armorId] is JObject shard)) throw new ApiError(422, "Only a bag item can be split.");
                Pay((int)costs["splitCoins"]);
                if (shard["bundledGem"] is JObject gem) GiveShard(ShardKey((string)gem["moonshard"], (int?)gem["rank"] ?? 1));
                ((JObject)state["armorItems"]).Remove(armorId);
                Give(state, "moondust", 1);
                return Saved(keeper, true);
            }
            var sockets = Sockets(state, call.Text("armorId"));
            int index = call.Int("socketIndex");
            if (index < 0 || index >= sockets.Count) throw new ApiError(422, "There is no such socket.");
            var socket = sockets[index] as JObject;
            string held = (string)socket?["moonshard"];
            int heldRank = (int?)socket?["rank"] ?? 1;
            switch (name)
            {
                case "moon-socket":
                    if (socket != null) throw new ApiError(422, "That socket is already fitted.");
                    Take(state, (JObject)costs["socket"]);
                    sockets[index] = new JObject();
                    break;
                case "moon-set":
                    if (socket == null) throw new ApiError(422, "Fit the socket first.");
                    int rank = (int?)call.Body["rank"] ?? 1;
                    TakeShard(ShardKey(call.Text("effect"), rank));
                    sockets[index] = new JObject { ["moonshard"] = call.Text("effect"), ["rank"] = rank };
                    break;
                case "moon-extract":
                    if (held == null) throw new ApiError(422, "That socket holds no gem.");
                    Pay((int)costs["extractCoins"]);
                    GiveShard(ShardKey(held, heldRank));
                    sockets[index] = new JObject();
                    break;
                case "moon-reinforce":
                    if (held == null) throw new ApiError(422, "That socket holds no gem.");
                    if (heldRank >= (int)costs["maxRank"]) throw new ApiError(422, "That gem is fully upgraded.");
                    Pay((int?)costs["combineCosts"]["1-" + heldRank] ?? 0);
                    TakeShard(held);
                    socket["rank"] = heldRank + 1;
                    break;
            }
            return Saved(keeper, true);
        }

        // ---- shops ----

        private JObject Offer(string sku) =>
            (townData["apparel"].FirstOrDefault(a => (string)a["sku"] == sku) as JObject ?? throw new ApiError(422, "That item is not for sale here.")).DeepClone() as JObject;

        private JObject ApparelBuy(Call call, Keeper keeper)
        {
            var offer = Offer(call.Text("sku"));
            string color = call.Text("color");
            // A baroque fabric (any opacity above 0) costs its extra.
            int price = (int)offer["price"] + ((int?)call.Body["fabricOpacity"] > 0 ? (int)offer["baroqueExtra"] : 0);
            if (call.Int("price") != price) throw new ApiError(422, "The price changed. Check it again.");
            if (!offer["colors"].Values<string>().Contains(color)) throw new ApiError(422, "That colour is not offered.");
            Take(keeper.State, new JObject { ["coins"] = price });
            if ((string)offer["sku"] == "pet-harness")
            {
                string pet = call.Text("petKind") == "cat" ? "cat" : "dog";
                // Its two sockets (Attack, Guard) come fitted: the client sets gems in them for free, with no moon-socket.
                Section(Section(keeper.State, "petHarnesses"), pet)[color + "-0"] = new JObject { ["color"] = color, ["opacity"] = 0, ["sockets"] = new JArray(new JObject(), new JObject()) };
            }
            else Section(keeper.State, "armorItems")[Next("apparel")] = new JObject
            {
                ["sku"] = offer["sku"], ["slot"] = offer["slot"], ["name"] = offer["name"], ["level"] = 1,
                ["armor"] = offer["armor"] ?? 0, ["color"] = color, ["sockets"] = offer["sockets"]?.DeepClone() ?? new JArray(null, null)
            };
            return Saved(keeper, true);
        }

        private JObject Npc(Call call, string service)
        {
            string id = call.Text("npcId");
            return townData["npcs"].FirstOrDefault(n => (string)n["id"] == id && ((bool?)n[service] == true || (string)n["service"] == service)) as JObject
                ?? throw new ApiError(422, "Nobody here offers that trade.");
        }

        private JObject ButcherMenu(Call call, Keeper keeper)
        {
            Npc(call, "butcher");
            var offers = new JArray();
            foreach (JObject offer in townData["butcher"])
            {
                var row = (JObject)offer.DeepClone();
                int price = (int?)offer["price"] ?? 0;
                var ingredients = offer["ingredients"] as JObject ?? new JObject { [(string)offer["currency"]] = offer["price"] };
                row["maximum"] = (string)offer["id"] == "sell-meat" ? Count(keeper.State, "meat") : ingredients.Properties().Min(p => Count(keeper.State, p.Name) / (int)p.Value);
                row["owned"] = (int?)keeper.State["cooking"]?["foods"]?[(string)offer["id"]] ?? 0;
                row["quote"] = offer["id"] + ":" + price;
                offers.Add(row);
            }
            return new JObject { ["offers"] = offers };
        }

        private JObject ButcherTrade(Call call, Keeper keeper)
        {
            var offer = townData["butcher"].FirstOrDefault(o => (string)o["id"] == call.Text("offer")) ?? throw new ApiError(422, "That offer is gone.");
            int quantity = call.Int("quantity"), price = (int?)offer["price"] ?? 0;
            if (quantity < 1) throw new ApiError(422, "Choose how many.");
            if (call.Text("quote") != offer["id"] + ":" + price) throw new ApiError(422, "Prices changed. Refresh the menu.");
            Npc(call, "butcher");
            string id = (string)offer["id"];
            bool sell = id == "sell-meat";
            // A meal is exchanged for meat, a spicy meal for its ingredients; either lands in the food bag.
            var cost = offer["ingredients"] is JObject ingredients ? new JObject(ingredients.Properties().Select(p => new JProperty(p.Name, (int)p.Value * quantity)))
                : new JObject { [sell ? "meat" : (string)offer["currency"]] = sell ? quantity : quantity * price };
            Take(keeper.State, cost);
            if (sell || id == "buy-meat") Give(keeper.State, sell ? "coins" : "meat", sell ? quantity * price : quantity);
            else AddFood(keeper.State, id, quantity);
            return Saved(keeper, true, new JObject { ["butcher"] = ButcherMenu(call, keeper) });
        }

        private JObject GardenerMenu(Call call, Keeper keeper)
        {
            Npc(call, "gardener");
            var offers = new JArray();
            foreach (JObject offer in townData["gardener"])
            {
                var row = (JObject)offer.DeepClone();
                int cost = (int)offer["boneCost"];
                row["maximum"] = Count(keeper.State, "bones") / cost;
                row["owned"] = (int?)keeper.State["cooking"]?["foods"]?[(string)offer["id"]] ?? 0;
                row["unavailable"] = "Not enough bones";
                offers.Add(row);
            }
            return new JObject { ["offers"] = offers };
        }

        private JObject GardenerBuy(Call call, Keeper keeper)
        {
            Npc(call, "gardener");
            var offer = townData["gardener"].FirstOrDefault(o => (string)o["id"] == call.Text("recipe")) ?? throw new ApiError(422, "That meal is not offered.");
            int quantity = call.Int("quantity");
            if (quantity < 1) throw new ApiError(422, "Choose how many.");
            if (call.Int("boneCost") != (int)offer["boneCost"]) throw new ApiError(422, "Prices changed. Refresh the menu.");
            Take(keeper.State, new JObject { ["bones"] = quantity * (int)offer["boneCost"] });
            AddFood(keeper.State, (string)offer["id"], quantity);
            return Saved(keeper, true, new JObject { ["gardener"] = GardenerMenu(call, keeper) });
        }

        /// <summary>Silas buys or takes apart bag gear; the recovery service also returns raw moonshards from its gems.</summary>
        private JObject Salvage(Call call, Keeper keeper)
        {
            string name = call.Text("command");
            bool recovery = name.StartsWith("recovery-");
            if (recovery) Npc(call, "armor-recovery");
            var state = keeper.State;
            var items = Section(state, "armorItems");
            var equipped = (state["equippedArmor"] as JObject)?.Properties().Select(p => (string)p.Value).ToList() ?? new List<string>();
            JObject Trade(JProperty item)
            {
                var row = (JObject)item.Value.DeepClone();
                int level = (int?)row["level"] ?? 1;
                row["tradeId"] = item.Name; row["equipped"] = equipped.Contains(item.Name); row["protected"] = equipped.Contains(item.Name);
                row["quantity"] = 1;
                row["sell"] = new JObject { ["coins"] = (int)rules["salvage"]["coinsPerLevel"] * level };
                row["dismantle"] = new JObject { ["scrap"] = (int)rules["salvage"]["scrap"] };
                row["rawMoonshards"] = (row["sockets"] as JArray)?.OfType<JObject>().Count(s => s["moonshard"] != null) ?? 0;
                row["quote"] = item.Name + ":" + level;
                return row;
            }
            if (!name.EndsWith("-list"))
            {
                string id = call.Text("tradeId");
                var item = items.Property(id) ?? throw new ApiError(422, "That item is no longer in your bag.");
                var trade = Trade(item);
                if ((bool)trade["protected"]) throw new ApiError(422, "Unequip it first.");
                if (call.Text("quote") != (string)trade["quote"]) throw new ApiError(422, "The offer changed. Refresh the list.");
                bool sell = name.EndsWith("-sell");
                GiveAll(state, (JObject)trade[sell ? "sell" : "dismantle"]);
                if (recovery) Give(state, "moonshards", (int)trade["rawMoonshards"]);
                items.Remove(id);
            }
            // A moonshard is no gear to sell: it is applied or made into Moondust.
            var offers = new JArray(items.Properties().Where(p => (bool?)p.Value["armorShard"] != true).Select(Trade));
            return Saved(keeper, !name.EndsWith("-list"), new JObject { ["salvageOffers"] = offers });
        }

        // ---- equipment, looks, travel and traversal ----

        private static void Unequip(JObject state, string armorId)
        {
            if (!(state["equippedArmor"] is JObject equipped)) return;
            foreach (var slot in equipped.Properties().Where(p => (string)p.Value == armorId).ToList()) slot.Remove();
        }

        private JObject Equip(Call call, Keeper keeper)
        {
            var state = keeper.State;
            string armorId = call.Text("armorId");
            bool equip = call.Text("command") == "equipment-equip";
            if (armorId == null)
            {
                // The older leather vest lives in the equipment section rather than as a bag item.
                var equipment = Section(state, "equipment");
                if (equip) { if (Count(state, "leatherVest") < 1) throw new ApiError(422, "You have no leather vest."); equipment["arms"] = "leatherVest"; }
                else equipment.Remove("arms");
                return Saved(keeper, true);
            }
            var item = state["armorItems"]?[armorId] as JObject ?? throw new ApiError(422, "That item is not in your bag.");
            if (equip)
            {
                if ((int?)item["level"] > Level(state)) throw new ApiError(422, "Your Keeper's level is too low for that item.");
                if ((bool?)item["armorShard"] == true)
                {
                    // A moonshard is applied to the piece worn in its slot, which takes the shard's base armour; the shard is used up.
                    string slot = (string)item["slot"], worn = (string)state["equippedArmor"]?[slot];
                    var piece = worn != null ? (JObject)state["armorItems"][worn] : Section(Section(Section(state, "mooncraft"), "outfitArmor"), "outfit:" + slot);
                    piece["armor"] = item["armor"];
                    ((JObject)state["armorItems"]).Remove(armorId);
                }
                else Section(state, "equippedArmor")[(string)item["slot"]] = armorId;
            }
            else Unequip(state, armorId);
            return Saved(keeper, true);
        }

        private static JObject Preference(Keeper keeper, string field, string value)
        {
            if (string.IsNullOrEmpty(value)) throw new ApiError(400, "Choose a style.");
            keeper.State[field] = value;
            return Saved(keeper, true);
        }

        /// <summary>The style goes on the worn hat, where the picker reads it, or else on the bare head.</summary>
        private static JObject HatStyle(Call call, Keeper keeper)
        {
            if (!(keeper.State["armorItems"]?[(string)keeper.State["equippedArmor"]?["arms"] ?? ""] is JObject hat)) return Preference(keeper, "characterHat", call.Text("style"));
            if (string.IsNullOrEmpty(call.Text("style"))) throw new ApiError(400, "Choose a style.");
            hat["headwearStyle"] = call.Text("style");
            return Saved(keeper, true);
        }

        /// <summary>The travel form a Keeper's allegiance unlocks (as the client reads it), or null.</summary>
        private static string TravelUnlock(JObject state)
        {
            var allegiance = state["keeperAllegiance"];
            string faction = (string)allegiance?["faction"];
            if (faction != "vampire" && faction != "lycan") return null;
            if ((string)allegiance["nature"] == "human" && (string)allegiance["transformation"] == "declined") return faction == "vampire" ? "cloak" : "direwolf";
            if ((string)allegiance["nature"] != faction || (string)allegiance["transformation"] != "completed") return null;
            return faction == "vampire" ? "bat" : "wolf";
        }

        private static JObject TravelForm(Call call, Keeper keeper)
        {
            string form = TravelUnlock(keeper.State) ?? throw new ApiError(422, "This Keeper has no travel form.");
            var combat = Section(keeper.State, "unityCombat");
            if ((bool?)call.Body["active"] == true) combat["travelForm"] = form; else combat.Remove("travelForm");
            return Saved(keeper, true);
        }

        private static JObject Traversal(Call call, Keeper keeper)
        {
            string phase = call.Text("phase");
            if (!new[] { "start", "land", "fly", "walk" }.Contains(phase)) throw new ApiError(400, "Unknown traversal phase.");
            // The save keeps the phase that follows: a bat glides from a fall, lands to choose, then flies or
            // walks on; anyone else's fall is done when they land.
            bool bat = TravelUnlock(keeper.State) == "bat";
            string next = phase == "start" ? (bat ? "glide" : "fall") : phase == "land" && bat ? "landed" : phase == "fly" ? "fly" : "done";
            Section(keeper.State, "unityCombat")["traversal"] = new JObject { ["id"] = call.Text("eventId"), ["phase"] = next, ["height"] = call.Body["height"] };
            return Saved(keeper, true);
        }

        private JObject SoloGather(Call call, Keeper keeper)
        {
            if (Shared(call.Session)) throw new ApiError(422, "Materials here are shared; gather them in town.");
            var patch = townData["patches"].FirstOrDefault(p => (string)p["id"] == call.Text("resourceId")) ?? throw new ApiError(422, "There is no such material patch.");
            var point = call.Body["point"];
            if (!patch["points"].Any(p => (double)p[0] == (double?)point?["x"] && (double)p[1] == (double?)point?["y"]))
                throw new ApiError(422, "Nothing grows at that spot.");
            var harvested = Section(keeper.State, "harvested");
            if ((long?)harvested[(string)patch["id"]] + (long)rules["gatherCooldownMs"] > NowMs) throw new ApiError(422, "Those materials are not ready yet.");
            Give(keeper.State, (string)patch["type"], (int)patch["amount"]);
            harvested[(string)patch["id"]] = NowMs;
            Section(keeper.State, "spawnPositions")[(string)patch["id"]] = new JObject { ["x"] = point["x"], ["y"] = point["y"] };
            return Saved(keeper, true);
        }

        // ---- home ----

        private JObject HomeRestore(Call call, Keeper keeper)
        {
            var project = townData["homeProjects"].FirstOrDefault(p => (string)p["id"] == call.Text("projectId")) ?? throw new ApiError(422, "There is no such project.");
            var home = Section(keeper.State, "home");
            if (!(home["owned"] is JArray owned)) home["owned"] = owned = new JArray();
            if (owned.Values<string>().Contains((string)project["id"])) throw new ApiError(422, "Already restored.");
            // A furniture offer is a gift: accepting it places the piece without cost.
            if ((call.Text("command") == "home-offer") != (project["offer"] != null)) throw new ApiError(422, project["offer"] == null ? "No furniture offer is waiting." : "Accept the furniture offer.");
            var cost = (JObject)project["needs"].DeepClone();
            cost["coins"] = project["coins"];
            Take(keeper.State, cost);
            owned.Add(project["id"]);
            return Saved(keeper, true, new JObject { ["homeCatalog"] = Home(keeper) });
        }

        private JObject Storage(Call call, Keeper keeper)
        {
            if (call.Text("cabinetId") != "keeper-home-storage") throw new ApiError(422, "There is no such cabinet.");
            var state = keeper.State;
            var stored = Section(Section(state, "homeStorage"), "items");
            int capacity = (int)rules["storageCapacity"];
            string name = call.Text("command");
            bool changed = name != "storage-list";
            if (changed)
            {
                var rows = (call.Body["items"] as JArray)?.OfType<JObject>().ToList() ?? throw new ApiError(400, "List the items to move.");
                bool deposit = name == "storage-deposit-many";
                foreach (var row in rows)
                {
                    string key = (string)row["itemKey"]; int quantity = (int?)row["quantity"] ?? 0;
                    if (key == null || quantity < 1) throw new ApiError(400, "Each item needs a key and a quantity.");
                    int have = deposit ? Count(state, key) : (int?)stored[key] ?? 0;
                    if (have < quantity) throw new ApiError(422, "Not enough " + key + " to move. Nothing was moved.");
                }
                if (deposit && stored.Properties().Sum(p => (int)p.Value) + rows.Sum(r => (int)r["quantity"]) > capacity)
                    throw new ApiError(422, "The cabinet is full. Nothing was moved.");
                foreach (var row in rows)
                {
                    string key = (string)row["itemKey"]; int quantity = (int)row["quantity"];
                    Give(state, key, deposit ? -quantity : quantity);
                    int left = ((int?)stored[key] ?? 0) + (deposit ? quantity : -quantity);
                    if (left > 0) stored[key] = left; else stored.Remove(key);
                }
            }
            int used = stored.Properties().Sum(p => (int)p.Value);
            var bag = new JArray((state["inventory"] as JObject ?? new JObject()).Properties().Where(p => (int)p.Value > 0)
                .Select(p => new JObject { ["key"] = p.Name, ["name"] = p.Name, ["quantity"] = p.Value, ["maximum"] = System.Math.Min((int)p.Value, capacity - used) }));
            var inCabinet = new JArray(stored.Properties().Select(p => new JObject { ["key"] = p.Name, ["name"] = p.Name, ["quantity"] = p.Value, ["maximum"] = p.Value }));
            var view = new JObject { ["used"] = used, ["capacity"] = capacity, ["bag"] = bag, ["stored"] = inCabinet };
            return Saved(keeper, changed, new JObject { ["homeStorageView"] = view });
        }

        // ---- cooking and gardening ----

        private JObject FoodRecipe(string id) =>
            townData["food"]["recipes"].FirstOrDefault(r => (string)r["id"] == id) as JObject ?? throw new ApiError(422, "Unknown recipe.");

        /// <summary>Cooked food counts under its base dish, as the food bar shows it.</summary>
        private void AddFood(JObject state, string recipe, int amount)
        {
            var foods = Section(Section(state, "cooking"), "foods");
            string dish = (string)FoodRecipe(recipe)["baseRecipe"] ?? recipe;
            int total = ((int?)foods[dish] ?? 0) + amount;
            if (total > 0) foods[dish] = total; else foods.Remove(dish);
        }

        private JObject FoodStart(Call call, Keeper keeper)
        {
            var state = keeper.State;
            var cooking = Section(state, "cooking");
            if (cooking["job"] is JObject) throw new ApiError(422, "Something is already cooking.");
            string station = call.Text("stationId");
            if (!townData["provisioning"].Any(o => (string)o["id"] == station && (bool)o["garden"] == false)) throw new ApiError(422, "There is no such grill.");
            var recipe = FoodRecipe(call.Text("recipe"));
            int portions = call.Int("portions"), seconds = (int)townData["food"]["rules"]["secondsPerPortion"];
            if (portions < 1 || portions > (int)townData["food"]["rules"]["maxPortions"]) throw new ApiError(422, "Choose 1 to " + townData["food"]["rules"]["maxPortions"] + " portions.");
            // A crop is taken from the harvested crops first, then from the basket of vegetables.
            var crops = Section(cooking, "crops");
            var needs = new JObject();
            foreach (var item in ((JObject)recipe["ingredients"]).Properties())
            {
                int amount = (int)item.Value * portions;
                if (!IsCrop(item.Name)) { needs[item.Name] = amount; continue; }
                int fromCrops = System.Math.Min(amount, (int?)crops[item.Name] ?? 0);
                if (amount - fromCrops > Count(state, "vegetables") - ((int?)needs["vegetables"] ?? 0))
                    throw new ApiError(422, "Not enough " + item.Name + ". Nothing was used.");
                if (amount > fromCrops) needs["vegetables"] = ((int?)needs["vegetables"] ?? 0) + amount - fromCrops;
            }
            Take(state, needs);
            foreach (var item in ((JObject)recipe["ingredients"]).Properties().Where(p => IsCrop(p.Name)))
            {
                int left = ((int?)crops[item.Name] ?? 0) - System.Math.Min((int)item.Value * portions, (int?)crops[item.Name] ?? 0);
                if (left > 0) crops[item.Name] = left; else crops.Remove(item.Name);
            }
            long now = NowMs;
            cooking["job"] = new JObject
            {
                ["id"] = Next("cook"), ["recipe"] = recipe["id"], ["stationId"] = station, ["portions"] = portions,
                ["collected"] = 0, ["startedAt"] = now, ["readyAt"] = now + seconds * 1000L * portions
            };
            return Saved(keeper, true, new JObject { ["serverNow"] = now });
        }

        private bool IsCrop(string id) => townData["garden"]["crops"].Any(c => (string)c["id"] == id);

        /// <summary>Releases the next portion once its share of the cooking time has passed.</summary>
        private JObject FoodFinish(Call call, Keeper keeper)
        {
            var cooking = Section(keeper.State, "cooking");
            var job = cooking["job"] as JObject ?? throw new ApiError(422, "Nothing is cooking.");
            if ((string)job["id"] != call.Text("jobId")) throw new ApiError(409, "A newer save exists. Reload the server save.");
            int portions = (int)job["portions"], collected = (int)job["collected"];
            double started = (double)job["startedAt"], due = started + ((double)job["readyAt"] - started) * (collected + 1) / portions;
            if (NowMs < due) throw new ApiError(422, "The food is still cooking.");
            AddFood(keeper.State, (string)job["recipe"], 1);
            if (collected + 1 >= portions) cooking.Remove("job"); else job["collected"] = collected + 1;
            return Saved(keeper, true, new JObject { ["serverNow"] = NowMs });
        }

        private JObject FoodEat(Call call, Keeper keeper)
        {
            var state = keeper.State;
            string dish = call.Text("recipe");
            var recipe = FoodRecipe(dish);
            var cooking = Section(state, "cooking");
            var foods = Section(cooking, "foods");
            if (((int?)foods[dish] ?? 0) < 1) throw new ApiError(422, "You have none of that food.");
            // Healing foods share one cooldown (milliseconds, as the client counts it); a spicy meal keeps its own.
            bool spicy = recipe["effect"] is JObject;
            if (!spicy && (long?)cooking["readyAt"] > NowMs) throw new ApiError(422, "Food is ready in " + System.Math.Ceiling(((long)cooking["readyAt"] - NowMs) / 1000d) + "s. Healing foods share this cooldown.");
            long until = ((long?)cooking["spicyEffects"]?[dish]?["startedAt"] ?? 0) + (long)((double?)recipe["effect"]?["seconds"] ?? 0) * 1000;
            if (spicy && until > NowMs) throw new ApiError(422, "This meal is active for " + System.Math.Ceiling((until - NowMs) / 1000d) + "s more.");
            var health = Section(state, "health");
            double maximum = (double?)state["unityCombat"]?["maximumHealth"] ?? (double)rules["maximumHealth"];
            double current = (double?)health["current"] ?? maximum;
            if (current <= 0) throw new ApiError(422, "Your Keeper must be standing to eat.");
            AddFood(state, dish, -1);
            health["current"] = System.Math.Min(maximum, current + System.Math.Ceiling(maximum * ((double?)recipe["healing"] ?? 0)));
            if (!spicy) cooking["readyAt"] = NowMs + (long)recipe["cooldown"] * 1000;
            else Section(Section(cooking, "spicyEffects"), dish)["startedAt"] = NowMs;
            return Saved(keeper, true);
        }

        private JObject GardenPlant(Call call, Keeper keeper)
        {
            string bed = call.Text("bedId");
            if (!townData["provisioning"].Any(o => (string)o["id"] == bed && (bool)o["garden"])) throw new ApiError(422, "There is no such planter.");
            if (!IsCrop(call.Text("crop"))) throw new ApiError(422, "Unknown crop.");
            var beds = Section(Section(keeper.State, "gardening"), "beds");
            if (beds[bed] is JObject) throw new ApiError(422, "Something is already growing here.");
            beds[bed] = new JObject { ["id"] = Next("planting"), ["crop"] = call.Text("crop"), ["plantedAt"] = NowMs };
            return Saved(keeper, true, new JObject { ["sharedGarden"] = Garden(keeper), ["serverNow"] = NowMs });
        }

        private JObject GardenHarvest(Call call, Keeper keeper)
        {
            var beds = Section(Section(keeper.State, "gardening"), "beds");
            string bed = call.Text("bedId");
            var planting = beds[bed ?? ""] as JObject ?? throw new ApiError(422, "Nothing grows here.");
            if ((string)planting["id"] != call.Text("plantingId")) throw new ApiError(409, "A newer save exists. Reload the server save.");
            var crop = townData["garden"]["crops"].First(c => (string)c["id"] == (string)planting["crop"]);
            if ((long)planting["plantedAt"] + (long)crop["seconds"] * 1000 > NowMs) throw new ApiError(422, "The crop is not ripe yet.");
            var crops = Section(Section(keeper.State, "cooking"), "crops");
            crops[(string)crop["id"]] = ((int?)crops[(string)crop["id"]] ?? 0) + (int)crop["yield"];
            beds.Remove(bed);
            return Saved(keeper, true, new JObject { ["sharedGarden"] = Garden(keeper), ["serverNow"] = NowMs });
        }

        // ---- Bell Roads and the parish crystal ----

        private JObject BellNamed(string id) =>
            townData["bells"].FirstOrDefault(b => (string)b["id"] == id) as JObject ?? throw new ApiError(422, "There is no such bell.");

        private static void MoveTo(JObject state, JObject place)
        {
            var player = Section(state, "player");
            player["x"] = place["x"]; player["y"] = place["y"]; player["unityHeight"] = place["unityHeight"];
        }

        /// <summary>Ringing records the bell as found; travelling moves the Keeper to a found bell.</summary>
        private JObject Bell(Call call, Keeper keeper)
        {
            var bell = BellNamed(call.Text("bellId"));
            var roadsFound = Section(keeper.State, "bellRoads");
            if (!(roadsFound["found"] is JArray found)) roadsFound["found"] = found = new JArray();
            if (!found.Values<string>().Contains((string)bell["id"])) found.Add(bell["id"]);
            if (call.Text("command") == "bell-travel")
            {
                string destination = call.Text("destination");
                if (!found.Values<string>().Contains(destination)) throw new ApiError(422, "Ring that bell once before travelling to it.");
                MoveTo(keeper.State, BellNamed(destination));
            }
            var roads = new JArray(found.Values<string>().Select(id => new JObject { ["id"] = id, ["name"] = BellNamed(id)["name"] }));
            var parishes = new JArray(townData["bells"].Where(b => (bool?)b["parish"] == true).Select(b => b["id"]));
            return Saved(keeper, true, new JObject { ["roads"] = roads, ["parishes"] = parishes });
        }

        /// <summary>bind chooses the parish; begin starts a channel; return moves the Keeper to the parish bell.</summary>
        private JObject Parish(Call call, Keeper keeper)
        {
            var state = keeper.State;
            var parish = Section(state, "parish");
            double now = NowS;
            switch (call.Text("command"))
            {
                case "parish-bind":
                    var bell = BellNamed(call.Text("bellId"));
                    if ((bool?)bell["parish"] != true) throw new ApiError(422, "That bell has no church.");
                    parish["churchId"] = bell["id"]; parish["name"] = bell["name"];
                    break;
                case "parish-begin":
                    if (parish["churchId"] == null) throw new ApiError(422, "Visit a church bell to choose your primary parish.");
                    if ((double?)parish["readyAt"] > now) throw new ApiError(422, "Your Parish Crystal is still cooling down.");
                    parish["channel"] = new JObject { ["id"] = Next("channel"), ["startedAt"] = now };
                    break;
                case "parish-return":
                    if ((string)parish["channel"]?["id"] != call.Text("channelId")) throw new ApiError(422, "That return was cancelled.");
                    MoveTo(state, BellNamed((string)parish["churchId"]));
                    parish["returnId"] = call.Text("channelId");
                    parish["readyAt"] = now + (double)rules["parishCooldownSeconds"];
                    parish.Remove("channel");
                    break;
                default:
                    if ((string)parish["channel"]?["id"] != call.Text("channelId")) throw new ApiError(422, "No return is being channelled.");
                    parish.Remove("channel");
                    break;
            }
            return Saved(keeper, true, new JObject { ["serverNow"] = now });
        }
    }
}
