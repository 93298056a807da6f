// Stands in for the game server: the live town ("town": presence, shared gathering, ground bags,
// chat, the cave's bosses), wildlife combat ("wildlife-command") and villager and cave boss combat ("npc-combat").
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
            posts["npc-combat"] = NpcFight;
        }

        /// <summary>A fight with a villager: the Keeper strikes, the villager strikes back until one falls; the
        /// fallen villager's corpse holds its loot for the Keeper who felled it.</summary>
        private JObject NpcFight(Call call)
        {
            var keeper = Writing(call);
            bool cave = call.Text("dungeon") == "cinder-hollows";
            var npc = townData[cave ? "dungeonBosses" : "npcs"].FirstOrDefault(n => (string)n["id"] == call.Text("id")) ?? throw new ApiError(422, "There is no such villager.");
            var stats = npc["transformation"]?["combat"];
            if ((bool?)stats?["enabled"] != true) throw new ApiError(422, (string)npc["name"] + " will not fight.");
            var fights = cave ? TownOf(call.Session).BossFights : TownOf(call.Session).NpcFights;
            string id = (string)npc["id"], command = call.Text("command"), viewer = KeeperId(keeper);
            double now = NowS;
            var fight = fights[id] as JObject;
            if (fight != null && ((double)fight["expires"] <= now || (string)fight["keeper"] != viewer && (int)fight["health"] > 0)) fight = null;
            var health = Section(keeper.State, "health");
            JObject feedback = null;
            bool changed = false;
            if (command == "start" || command == "engage" || command == "ready" || command == "claim")
            {
                if (fight == null)
                    fights[id] = fight = new JObject
                    {
                        ["keeper"] = viewer, ["health"] = stats["maxHealth"], ["maxHealth"] = stats["maxHealth"],
                        ["nextAttackAt"] = now + 2, ["point"] = new JObject { ["x"] = npc["x"], ["z"] = npc["z"], ["rotation"] = npc["rotation"] }
                    };
            }
            else if (command == "leave") { if (fight != null && (int)fight["health"] > 0) fights.Remove(id); fight = null; }
            else if (command == "loot")
            {
                var loot = fight?["corpseLoot"] as JObject;
                if (loot == null || (bool?)loot["collected"] == true || (string)loot["token"] != call.Text("lootToken")) throw new ApiError(422, "There is no loot to collect.");
                GiveAll(keeper.State, (JObject)loot["drops"]["loot"]);
                loot["collected"] = true;
                changed = true;
            }
            else if (fight == null || (int)fight["health"] <= 0) throw new ApiError(422, "The encounter has ended.");
            else if (command == "strike")
            {
                bool ability = (bool?)call.Body["knifeAbility"] == true;
                bool hit = ability || chance.NextDouble() >= ((double?)stats["dodgeChance"] ?? 0);
                int damage = hit ? (int)rules["strikeDamage"] * (ability ? 2 : 1) : 0;
                fight["health"] = System.Math.Max(0, (int)fight["health"] - damage);
                feedback = new JObject { ["attacker"] = "keeper", ["outcome"] = hit ? "hit" : "miss", ["damage"] = damage };
                if ((int)fight["health"] == 0)
                {
                    fight["phase"] = "defeated";
                    fight["corpseLoot"] = new JObject { ["token"] = Next("corpse"), ["drops"] = new JObject { ["loot"] = stats["loot"].DeepClone() } };
                    Give(keeper.State, "xp", (int)stats["xp"]);
                    changed = true;
                }
            }
            else if (command == "retaliate" && now >= (double)fight["nextAttackAt"])
            {
                double maximum = (double?)keeper.State["unityCombat"]?["maximumHealth"] ?? (double)rules["maximumHealth"];
                health["current"] = System.Math.Max(0, ((double?)health["current"] ?? maximum) - (double)stats["damage"]);
                fight["nextAttackAt"] = now + 2;
                feedback = new JObject { ["attacker"] = id, ["outcome"] = "hit", ["damage"] = stats["damage"] };
                changed = true;
            }
            else if (command != "tick" && command != "retaliate") throw new ApiError(400, "Unknown combat command.");
            // Each action keeps the encounter open a while; a corpse lies a minute.
            if (fight != null) fight["expires"] = now + ((int)fight["health"] > 0 ? 30 : 60);
            var reply = Saved(keeper, changed, new JObject { ["now"] = now });
            if (fight != null)
            {
                var combat = (JObject)fight.DeepClone();
                combat.Remove("keeper");
                combat["youAreTarget"] = (string)fight["keeper"] == viewer;
                reply["combat"] = combat;
            }
            if (feedback != null) reply["feedback"] = feedback;
            return reply;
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
            // In the cave: its bosses, each with the clock of its fight.
            if (call.Text("scene") == "cinder-hollows")
                reply["dungeonBosses"] = new JObject
                {
                    ["npcs"] = townData["dungeonBosses"].DeepClone(), ["now"] = NowS,
                    ["clocks"] = new JObject(place.BossFights.Properties().Where(f => (double)f.Value["expires"] > NowS).Select(f => new JProperty(f.Name, new JObject { ["combat"] = f.Value.DeepClone() })))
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
                    bool escaped = (string)record?["retreat"]?["phase"] == "escaped";
                    if (record != null && ((int)record["health"] > 0 && !escaped || record["loot"] != null || (double)record["respawnAt"] > now)) continue;
                    records[id] = new JObject
                    {
                        ["level"] = zone["level"], ["health"] = zone["maxHealth"], ["maxHealth"] = zone["maxHealth"],
                        ["generation"] = ((int?)record?["generation"] ?? 0) + 1, ["epoch"] = 1
                    };
                    // One that escaped stands in his zone again; the game places only one that died.
                    if (escaped) { records[id]["pose"] = new JObject { ["x"] = zone["x"], ["z"] = zone["z"] }; records[id]["poseAt"] = NowMs; }
                    changed = true;
                }
            return changed;
        }

        /// <summary>
        /// Each shared animal is run by one Keeper present (the first to see it, or the one fighting it),
        /// whose presence reports where it stands.
        /// </summary>
        private void Tend(Town place, Keeper keeper, JArray seen)
        {
            string viewer = KeeperId(keeper);
            var present = place.Presence.Where(p => NowMs - (long)p.Value["at"] < 15000).Select(p => KeeperId(p.Key)).ToList();
            foreach (var record in place.Wildlife.Properties().Select(p => (JObject)p.Value))
                if (!present.Contains((string)record["owner"])) record["owner"] = viewer;
            foreach (var animal in seen?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                if (place.Wildlife[animal["zoneId"] + "-" + animal["slot"]] is JObject record && (string)record["owner"] == viewer &&
                    (int?)animal["generation"] == (int)record["generation"])
                {
                    record["pose"] = animal.DeepClone(); record["poseAt"] = NowMs;
                    // A retreat ends when its animal has reached cover; it comes back after its rest.
                    if (record["retreat"] is JObject retreat && (string)animal["mode"] == "escape-end" && (string)retreat["phase"] != "escaped")
                    {
                        retreat["phase"] = "escaped";
                        record["respawnAt"] = NowS + (double)townData["wildlife"].First(z => (string)z["id"] == (string)animal["zoneId"])["respawnSeconds"];
                    }
                }
        }

        private static readonly System.Random chance = new System.Random();

        /// <summary>The first socket of the item equipped in that slot.</summary>
        private static JObject Socket(JObject state, string slot) =>
            state["armorItems"]?[(string)state["equippedArmor"]?[slot] ?? ""]?["sockets"]?.FirstOrDefault() as JObject;

        private JObject Wildlife(Call call)
        {
            var keeper = Writing(call);
            var state = keeper.State;
            var place = TownOf(call.Session);
            bool shared = Shared(call.Session), changed = false;
            JObject feedback = null;
            var records = shared ? place.Wildlife : Section(state, "wildlifeCombat");
            if (shared) Regrow(records);
            var health = Section(state, "health");
            var combat = Section(state, "unityCombat");
            double maximum = (double?)combat["maximumHealth"] ?? (double)rules["maximumHealth"];
            string name = call.Text("command"), viewer = KeeperId(keeper);
            double now = NowS;
            var extra = new JObject();
            switch (name)
            {
                case "spawn":
                    changed = !shared && Regrow(records);
                    break;
                case "recover":
                case "respawn":
                    if ((double?)health["current"] != maximum) { health["current"] = maximum; changed = true; }
                    if (combat["cooldownTargets"] != null) { combat.Remove("cooldownTargets"); changed = true; }
                    if (name == "respawn") { MoveTo(state, (JObject)rules["respawn"]); combat["resurrections"] = ((int?)combat["resurrections"] ?? 0) + 1; changed = true; }
                    // The wolf quest's animal this Keeper drove off has escaped: his hunt step is done.
                    var hunt = state["wolfQuest"] as JObject;
                    var quarry = townData["wildlife"].FirstOrDefault(z => (string)z["questId"] == (string)hunt?["questId"]);
                    var fled = quarry == null ? null : records[quarry["id"] + "-0"]?["retreat"];
                    if ((string)hunt?["stage"] == "active" && (string)fled?["phase"] == "escaped" && (string)fled["keeper"] == viewer)
                    {
                        var chain = (JObject)quests["chains"].First(c => (string)c["id"] == (string)hunt["questId"]);
                        var progress = (JObject)state["questProgress"][(string)hunt["questId"]];
                        ((JArray)progress["done"]).Add(hunt["stepId"]);
                        progress["revision"] = (int)progress["revision"] + 1;
                        hunt["stage"] = "escaped";
                        Progressed(state, chain, progress);
                        extra["quests"] = Quests(keeper);
                        changed = true;
                    }
                    break;
                case "guard":
                    // Guard takes the effect of the gem in the equipped off-hand's socket.
                    string gem = (string)Socket(state, "offhand")?["moonshard"];
                    var guard = rules["guard"]?[gem ?? ""] ?? throw new ApiError(422, "Fit a gem in your off-hand to use Guard.");
                    combat["guard"] = new JObject
                    {
                        ["name"] = guard["name"], ["effect"] = gem, ["reduction"] = guard["reduction"],
                        ["activeUntil"] = now + (double)guard["seconds"], ["readyAt"] = now + 20, ["duration"] = 20
                    };
                    combat["updatedAt"] = now;
                    changed = true;
                    break;
                case "windup":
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
                    else if (name == "effect-tick" && alive)
                    {
                        // A due bleed tick wounds the animal; the last one ends the bleed.
                        if (record["weaponBleed"] is JObject bleed && (double)bleed["nextAt"] <= now)
                        {
                            int damage = (int)bleed["damage"];
                            record["health"] = System.Math.Max(0, (int)record["health"] - damage);
                            bleed["ticks"] = (int)bleed["ticks"] - 1;
                            bleed["nextAt"] = now + (double)rules["bleed"]["interval"];
                            if ((int)bleed["ticks"] == 0 || (int)record["health"] == 0) record.Remove("weaponBleed");
                            feedback = new JObject { ["attacker"] = "keeper", ["outcome"] = "hit", ["effects"] = new JArray(new JObject { ["name"] = "Bleed", ["effect"] = "vitality", ["damage"] = damage }) };
                            changed = true;
                        }
                    }
                    else if (name == "strike" && alive)
                    {
                        var point = call.Body["wolf"] as JObject;
                        if (shared) record["owner"] = viewer;
                        bool ability = (bool?)call.Body["knifeAbility"] == true;
                        // A plain strike can miss; a knife ability always lands.
                        bool hit = ability || chance.NextDouble() >= ((double?)zone["dodgeChance"] ?? 0);
                        int damage = hit ? (int)rules["strikeDamage"] * (ability ? 2 : 1) : 0;
                        // The companion out with the Keeper strikes beside him.
                        int companion = call.Text("travellingPet") == null ? 0 : (int)rules["companionDamage"];
                        record["health"] = System.Math.Max(0, (int)record["health"] - damage - companion);
                        record["lastStrike"] = combat["lastStrike"] = combat["updatedAt"] = now;
                        if (point != null) record["pose"] = new JObject { ["x"] = point["x"], ["z"] = point["z"] };
                        // In the shared town the wolf quest's animal, its health run low, runs for cover from where it stands.
                        var hunting = state["wolfQuest"];
                        if (shared && zone["questId"] != null && (string)zone["questId"] == (string)hunting?["questId"] && (string)hunting["stage"] == "active" &&
                            (int)record["health"] > 0 && (int)record["health"] <= (int)zone["retreatHealth"])
                            record["retreat"] = new JObject { ["startedAt"] = now, ["origin"] = record["pose"]?.DeepClone(), ["phase"] = "running", ["keeper"] = viewer };
                        feedback = new JObject { ["attacker"] = "keeper", ["outcome"] = hit ? "hit" : "miss", ["damage"] = damage, ["companionDamage"] = companion };
                        if (ability && (string)Socket(state, "weapon")?["moonshard"] == "vitality")
                        {
                            // The knife's Bleed gem opens a wound that ticks on.
                            record["weaponBleed"] = new JObject { ["actor"] = shared ? viewer : "", ["nextAt"] = now + (double)rules["bleed"]["interval"], ["ticks"] = rules["bleed"]["ticks"], ["damage"] = rules["bleed"]["damage"] };
                            combat["knifeAbility"] = new JObject { ["readyAt"] = now + 15, ["duration"] = 15 };
                            combat["updatedAt"] = now;
                        }
                        changed = true;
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
                        // An active Guard takes its share off the bite.
                        double bite = (double)zone["biteDamage"], blocked = 0;
                        if (combat["guard"] is JObject guarding && (double)guarding["activeUntil"] > now && guarding["reduction"] != null)
                            blocked = System.Math.Round(bite * (double)guarding["reduction"] / 100);
                        health["current"] = System.Math.Max(0, ((double?)health["current"] ?? maximum) - (bite - blocked));
                        feedback = new JObject { ["attacker"] = zone["species"], ["outcome"] = "hit", ["damage"] = bite - blocked };
                        if (blocked > 0) feedback["guard"] = new JObject { ["name"] = combat["guard"]["name"], ["blocked"] = blocked };
                        changed = true;
                    }
                    else if (name == "reset" && alive) { record["health"] = record["maxHealth"]; record.Remove("lastStrike"); }
                    else if (name == "loot" && !alive && record["loot"] is JObject loot)
                    {
                        GiveAll(state, loot);
                        record.Remove("loot");
                        changed = true;
                    }
                    else if (name != "reset" && name != "claim" && name != "effect-tick")
                        throw new ApiError(422, alive ? "That animal is still standing." : "That animal has fallen.");
                    // In the Keeper's own town the animals are part of its save.
                    changed |= !shared && name != "claim";
                    break;
            }
            if (feedback != null)
            {
                feedback["zoneId"] = call.Text("zoneId"); feedback["slot"] = call.Int("slot");
            }
            if (shared) extra["townWildlife"] = new JObject { ["viewer"] = viewer, ["records"] = records.DeepClone() };
            var reply = Saved(keeper, changed, extra);
            if (feedback != null) { feedback["revision"] = keeper.Revision; reply["combatFeedback"] = feedback; }
            return reply;
        }
    }
}
