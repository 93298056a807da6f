// Stands in for the game server: the live town ("town": presence, shared gathering, ground bags,
// chat), wildlife combat ("wildlife-command") and villager combat ("npc-combat").
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private static readonly string[] PoseFields =
        {
            "scene", "x", "y", "unityHeight", "unityYaw", "keeperSwimming", "keeperInCombat", "keeperClimbing",
            "airbornePose", "parishPose", "pickupPose", "keeperRespawning", "unityResurrections", "wildlife"
        };

        private void RegisterTown()
        {
            posts["quest-command"] = QuestCommand;
            posts["town"] = call =>
            {
                switch (call.Text("command"))
                {
                    case "presence": return Presence(call);
                    case "gather": return Gather(call);
                    case "drop-item": case "pickup-drop": return GroundBag(call);
                    case "chat-read": case "chat-send": return Chat(call);
                    default: throw new ApiError(400, "Unknown town command.");
                }
            };
            posts["wildlife-command"] = Wildlife;
            posts["npc-combat"] = call =>
            {
                Writing(call);
                var npc = townData["npcs"].FirstOrDefault(n => (string)n["id"] == call.Text("id")) ?? throw new ApiError(422, "There is no such villager.");
                if ((bool?)npc["transformation"]?["combat"]?["enabled"] != true) throw new ApiError(422, (string)npc["name"] + " will not fight.");
                throw new ApiError(422, "Villager combat is not part of this town.");
            };
        }

        private static string KeeperId(Keeper keeper) => keeper.Owner.Id + ":" + CharacterSlot(keeper);

        /// <summary>Records where the Keeper is and answers with the town around them.</summary>
        private JObject Presence(Call call)
        {
            var keeper = Selected(call);
            var place = TownOf(call.Session);
            long now = NowMs;
            var pose = new JObject { ["at"] = now };
            foreach (var field in PoseFields) pose[field] = call.Body[field]?.DeepClone();
            place.Presence[keeper] = pose;
            foreach (var stale in place.Presence.Where(p => now - (long)p.Value["at"] > 30000).Select(p => p.Key).ToList()) { place.Presence.Remove(stale); place.Admitted.Remove(stale); }
            var peers = new JArray();
            foreach (var other in place.Presence.Where(p => p.Key != keeper && now - (long)p.Value["at"] < 15000))
            {
                var peer = (JObject)other.Value.DeepClone();
                peer.Remove("at");
                var state = other.Key.State;
                peer["id"] = KeeperId(other.Key); peer["username"] = other.Key.Owner.Username;
                peer["presenceAgeMs"] = now - (long)other.Value["at"]; peer["level"] = Level(state);
                foreach (var look in new[] { "characterName", "character", "characterLook", "characterHat", "outfitColors", "skirtStyle" })
                    peer[look] = state[look]?.DeepClone();
                peer["companions"] = new JArray();
                // Its body, health and strikes, from its save and its presence.
                var combat = state["unityCombat"] as JObject;
                double maximum = (double?)combat?["maximumHealth"] ?? (double)rules["maximumHealth"];
                peer["online"] = true;
                peer["travelForm"] = combat?["travelForm"]?.DeepClone(); peer["combatForm"] = combat?["combatForm"]?.DeepClone();
                peer["combatHealth"] = new JObject { ["health"] = (double?)state["health"]?["current"] ?? maximum, ["maxHealth"] = maximum };
                peer["combatMotion"] = new JObject
                {
                    ["lastStrike"] = combat?["lastStrike"]?.DeepClone(), ["guard"] = combat?["guard"]?.DeepClone(),
                    ["resurrections"] = other.Value["unityResurrections"]?.DeepClone(), ["dead"] = other.Value["keeperRespawning"]?.DeepClone()
                };
                peers.Add(peer);
            }
            bool shared = Shared(call.Session);
            var reply = new JObject
            {
                ["resources"] = Piles(place, shared), ["peers"] = peers,
                ["groundDrops"] = new JObject { ["enabled"] = shared, ["items"] = place.Drops.DeepClone() }
            };
            if (shared) { Regrow(place.Wildlife); Tend(place, keeper, call.Body["wildlife"] as JArray); reply["townWildlife"] = new JObject { ["viewer"] = KeeperId(keeper), ["records"] = place.Wildlife.DeepClone() }; }
            return reply;
        }

        /// <summary>In a shared town each patch shows one pile at a time; gathering it moves it on.</summary>
        private JObject Piles(Town place, bool shared)
        {
            var items = new JArray();
            if (shared)
                foreach (JObject patch in townData["patches"])
                {
                    string id = (string)patch["id"];
                    if (!(place.Piles[id] is JObject pile))
                        place.Piles[id] = pile = new JObject { ["id"] = id, ["type"] = patch["type"], ["generation"] = 1, ["availableAt"] = 0 };
                    var points = (JArray)patch["points"];
                    var point = points[(int)pile["generation"] % points.Count];
                    pile["x"] = point[0]; pile["y"] = point[1];
                    items.Add(pile.DeepClone());
                }
            return new JObject { ["items"] = items, ["serverNow"] = NowMs };
        }

        private JObject Gather(Call call)
        {
            var keeper = Writing(call);
            var place = TownOf(call.Session);
            if (!Shared(call.Session)) throw new ApiError(422, "Materials in your own town are gathered alone.");
            Piles(place, true);
            var pile = place.Piles[call.Text("resourceId") ?? ""] as JObject ?? throw new ApiError(422, "There is no such material pile.");
            bool claimed = (int)pile["generation"] == call.Int("generation") && (long)pile["availableAt"] <= NowMs;
            if (claimed)
            {
                var patch = townData["patches"].First(p => (string)p["id"] == (string)pile["id"]);
                Give(keeper.State, (string)patch["type"], (int)patch["amount"]);
                pile["generation"] = (int)pile["generation"] + 1;
                pile["availableAt"] = NowMs + (long)rules["gatherCooldownMs"];
            }
            return Saved(keeper, claimed, new JObject { ["resources"] = Piles(place, true), ["claimed"] = claimed });
        }

        private JObject GroundBag(Call call)
        {
            var keeper = Writing(call);
            var place = TownOf(call.Session);
            if (!Shared(call.Session)) throw new ApiError(422, "Ground bags are unavailable in this town.");
            bool claimed = true;
            if (call.Text("command") == "drop-item")
            {
                // The bag's keys: "material:<name>" (or a plain inventory name) and "armor:<id>" for one piece of gear.
                string key = call.Text("itemKey");
                int quantity = call.Int("quantity");
                if (key == null || key == "coins" || key == "xp" || quantity < 1) throw new ApiError(400, "Name an item and a quantity.");
                var point = call.Body["point"];
                var bag = new JObject
                {
                    ["id"] = "drop:" + Next("bag"), ["itemKey"] = key, ["quantity"] = quantity, ["playerDrop"] = true,
                    ["x"] = point?["x"] ?? 0, ["y"] = point?["y"] ?? 0, ["unityHeight"] = point?["unityHeight"] ?? 0, ["availableAt"] = 0
                };
                if (key.StartsWith("armor:"))
                {
                    string id = key.Substring("armor:".Length);
                    var gear = Section(keeper.State, "armorItems");
                    var piece = gear[id] as JObject ?? throw new ApiError(422, "That item is not in your bag.");
                    if ((keeper.State["equippedArmor"] as JObject)?.Properties().Any(p => (string)p.Value == id) == true) throw new ApiError(422, "Take it off before dropping it.");
                    if (quantity != 1) throw new ApiError(400, "Gear is dropped one piece at a time.");
                    gear.Remove(id);
                    bag["type"] = "armor"; bag["name"] = piece["name"]; bag["armor"] = piece;
                }
                else
                {
                    string material = key.StartsWith("material:") ? key.Substring("material:".Length) : key;
                    Take(keeper.State, new JObject { [material] = quantity });
                    bag["type"] = material; bag["name"] = material;
                }
                place.Drops.Add(bag);
            }
            else
            {
                var bag = place.Drops.OfType<JObject>().FirstOrDefault(d => (string)d["id"] == call.Text("dropId"));
                claimed = bag != null;
                if (claimed)
                {
                    if (bag["armor"] is JObject piece) Section(keeper.State, "armorItems")[((string)bag["itemKey"]).Substring("armor:".Length)] = piece.DeepClone();
                    else Give(keeper.State, (string)bag["type"], (int)bag["quantity"]);
                    bag.Remove();
                }
            }
            return Saved(keeper, claimed, new JObject { ["groundDrops"] = new JObject { ["enabled"] = true, ["items"] = place.Drops.DeepClone() }, ["claimed"] = claimed });
        }

        private JObject Chat(Call call)
        {
            var keeper = Selected(call);
            var place = TownOf(call.Session);
            if (call.Text("command") == "chat-send")
            {
                string text = (call.Text("text") ?? "").Trim(), request = call.Text("requestId");
                if (text.Length == 0 || text.Length > 200) throw new ApiError(422, "Messages are 1 to 200 characters.");
                if (request == null || !place.Chat.Any(m => (string)m["requestId"] == request))
                    place.Chat.Add(new JObject
                    {
                        ["id"] = Next("message"), ["requestId"] = request, ["username"] = keeper.Owner.Username,
                        ["name"] = keeper.Name, ["text"] = text, ["at"] = NowMs
                    });
                if (place.Chat.Count > 100) place.Chat.RemoveAt(0);
            }
            return new JObject { ["messages"] = new JArray(place.Chat.Skip(System.Math.Max(0, place.Chat.Count - 50)).Select(m => m.DeepClone())), ["townId"] = call.Session.TownId };
        }

        // ---- wildlife ----

        /// <summary>Fills every zone slot with a living animal, and brings back the dead once looted and rested.</summary>
        private bool Regrow(JObject records)
        {
            bool changed = false;
            double now = NowS;
            foreach (JObject zone in townData["wildlife"])
                for (int slot = 0; slot < (int)zone["count"]; slot++)
                {
                    string id = zone["id"] + "-" + slot;
                    var record = records[id] as JObject;
                    if (record != null && ((int)record["health"] > 0 || record["loot"] != null || (double)record["respawnAt"] > now)) continue;
                    records[id] = new JObject
                    {
                        ["level"] = zone["level"], ["health"] = zone["maxHealth"], ["maxHealth"] = zone["maxHealth"],
                        ["generation"] = ((int?)record?["generation"] ?? 0) + 1, ["epoch"] = 1
                    };
                    changed = true;
                }
            return changed;
        }

        /// <summary>
        /// Each shared animal is run by one Keeper present (the first to see it, or the one fighting it),
        /// whose presence reports where it stands.
        /// </summary>
        private static void Tend(Town place, Keeper keeper, JArray seen)
        {
            string viewer = KeeperId(keeper);
            var present = place.Presence.Where(p => NowMs - (long)p.Value["at"] < 15000).Select(p => KeeperId(p.Key)).ToList();
            foreach (var record in place.Wildlife.Properties().Select(p => (JObject)p.Value))
                if (!present.Contains((string)record["owner"])) record["owner"] = viewer;
            foreach (var animal in seen?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                if (place.Wildlife[animal["zoneId"] + "-" + animal["slot"]] is JObject record && (string)record["owner"] == viewer &&
                    (int?)animal["generation"] == (int)record["generation"])
                { record["pose"] = animal.DeepClone(); record["poseAt"] = NowMs; }
        }

        private JObject Wildlife(Call call)
        {
            var keeper = Writing(call);
            var state = keeper.State;
            var place = TownOf(call.Session);
            bool shared = Shared(call.Session), changed = false;
            var records = shared ? place.Wildlife : Section(state, "wildlifeCombat");
            if (shared) Regrow(records);
            var health = Section(state, "health");
            var combat = Section(state, "unityCombat");
            double maximum = (double?)combat["maximumHealth"] ?? (double)rules["maximumHealth"];
            string name = call.Text("command"), viewer = KeeperId(keeper);
            double now = NowS;
            switch (name)
            {
                case "spawn":
                    changed = !shared && Regrow(records);
                    break;
                case "recover":
                case "respawn":
                    if ((double?)health["current"] != maximum) { health["current"] = maximum; changed = true; }
                    if (combat["cooldownTargets"] != null) { combat.Remove("cooldownTargets"); changed = true; }
                    if (name == "respawn") { MoveTo(state, (JObject)rules["respawn"]); changed = true; }
                    break;
                case "guard":
                    combat["guard"] = new JObject { ["activeUntil"] = now + 3, ["readyAt"] = now + 20, ["duration"] = 20 };
                    combat["updatedAt"] = now;
                    changed = true;
                    break;
                case "windup":
                case "effect-tick":
                    break;
                default:
                    string zoneId = call.Text("zoneId");
                    var zone = townData["wildlife"].FirstOrDefault(z => (string)z["id"] == zoneId) ?? throw new ApiError(422, "There is no such wildlife zone.");
                    var record = records[zoneId + "-" + call.Int("slot")] as JObject ?? throw new ApiError(422, "That animal is not here.");
                    if ((int?)call.Body["generation"] != (int)record["generation"]) throw new ApiError(422, "That animal has moved on.");
                    bool alive = (int)record["health"] > 0;
                    if (shared && name != "claim" && name != "loot" && record["owner"] != null && (string)record["owner"] != viewer)
                        throw new ApiError(422, "Another Keeper is fighting that animal.");
                    if (name == "claim") record["owner"] = viewer;
                    else if (name == "strike" && alive)
                    {
                        var point = call.Body["wolf"] as JObject;
                        if (shared) record["owner"] = viewer;
                        int damage = (int)rules["strikeDamage"] * ((bool?)call.Body["knifeAbility"] == true ? 2 : 1);
                        record["health"] = System.Math.Max(0, (int)record["health"] - damage);
                        record["lastStrike"] = combat["lastStrike"] = combat["updatedAt"] = now;
                        changed = true;
                        if (point != null) record["pose"] = new JObject { ["x"] = point["x"], ["z"] = point["z"] };
                        if ((int)record["health"] == 0)
                        {
                            record["corpse"] = record["pose"]?.DeepClone();
                            record["loot"] = zone["loot"].DeepClone();
                            record["respawnAt"] = now + (double)zone["respawnSeconds"];
                            Give(state, "xp", (int)zone["xp"]);
                            changed = true;
                        }
                    }
                    else if (name == "bite" && alive)
                    {
                        health["current"] = System.Math.Max(0, ((double?)health["current"] ?? maximum) - (double)zone["biteDamage"]);
                        changed = true;
                    }
                    else if (name == "reset" && alive) { record["health"] = record["maxHealth"]; record.Remove("lastStrike"); }
                    else if (name == "loot" && !alive && record["loot"] is JObject loot)
                    {
                        GiveAll(state, loot);
                        record.Remove("loot");
                        changed = true;
                    }
                    else if (name != "reset" && name != "claim")
                        throw new ApiError(422, alive ? "That animal is still standing." : "That animal has fallen.");
                    // In the Keeper's own town the animals are part of its save.
                    changed |= !shared && name != "claim";
                    break;
            }
            var extra = new JObject();
            if (shared) extra["townWildlife"] = new JObject { ["viewer"] = viewer, ["records"] = records.DeepClone() };
            return Saved(keeper, changed, extra);
        }
    }
}
