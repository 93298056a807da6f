// Stands in for the game server: sign-in, towns, Keepers and their saves.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed partial class Server
    {
        private void RegisterAccounts()
        {
            gets["session"] = SessionRead;
            posts["login"] = Login;
            gets["account-dashboard"] = call => Dashboard(SignedIn(call), call.Session, call.Request.Headers["X-Character-Token"] == null);
            posts["town-select"] = SelectTown;
            posts["character-select"] = SelectKeeper;
            posts["character-create"] = CreateKeeper;
            posts["character-delete"] = DeleteKeeper;
            posts["save"] = Save;
            posts["grant-sync"] = GrantSync;
            posts["keeper-portrait"] = Portrait;
            posts["public-town-enter"] = EnterTown;
            posts["public-town-leave"] = call => { TownOf(call.Session).Admitted.Remove(Selected(call)); return new JObject { ["left"] = true }; };
            gets["town-management"] = call => Membership(SignedIn(call));
            posts["town-management"] = ManageTown;
            RegisterDeveloperTests();
        }

        private JObject SessionRead(Call call)
        {
            var session = call.Session;
            var reply = new JObject { ["csrf"] = session.Csrf, ["player"] = session.Account == null ? null : Player(session.Account) };
            if (session.Keeper != null) KeeperSession(session, reply);
            return reply;
        }

        private static JObject Player(Account account) =>
            new JObject { ["id"] = account.Id, ["username"] = account.Username, ["isGuest"] = false };

        private JObject Login(Call call)
        {
            string username = (call.Text("username") ?? "").Trim(), password = call.Text("password") ?? "";
            if (username.Length == 0 || password.Length == 0) throw new ApiError(422, "Enter your username and password.");
            var account = accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                // The first sign-in with a name makes its account.
                account = new Account { Id = Next("player"), Username = username, Password = password };
                accounts.Add(account);
                towns["commons"].Members.Add(account.Id);
            }
            else if (account.Password != password) throw new ApiError(403, "Wrong username or password.");
            var session = call.Session;
            session.Account = account; session.TownId = null; session.Keeper = null; session.Token = null;
            session.Csrf = Token();
            var reply = new JObject { ["csrf"] = session.Csrf, ["player"] = Player(account) };
            if ((bool?)call.Body["includeStartup"] == true)
                reply["startup"] = new JObject { ["version"] = 1, ["dashboard"] = Dashboard(account, session, true) };
            return reply;
        }

        /// <summary>
        /// The towns and Keepers; while a public town is chosen, in the public towns' form (storage slots). The game
        /// takes that form as it last read it, and reads it while it holds no Keeper (at sign-in, after choosing a town
        /// with none, at the town list), so the form changes only then: to the chosen town's before a Keeper is chosen
        /// there, to the town list's own once the game has left its Keeper.
        /// </summary>
        private JObject Dashboard(Account account, Session session, bool keeperless = false)
        {
            if (keeperless) session.PublicTowns = session.Keeper == null && session.TownId != null && towns.TryGetValue(session.TownId, out var chosen) && chosen.Public;
            bool open = session.PublicTowns;
            var list = new JArray { TownRow("own", account.Username + "'s town", true, 1, account) };
            foreach (var shared in towns.Values.Where(t => !t.Id.StartsWith("own:") && t.Members.Contains(account.Id)))
                list.Add(TownRow(shared.Id, shared.Name, shared.OwnerId == account.Id, shared.Members.Count, account));
            var keepers = new JArray();
            foreach (var keeper in account.Keepers)
                keepers.Add(new JObject
                {
                    ["slot"] = open ? CharacterSlot(keeper) : keeper.Slot, ["playTown"] = keeper.Town == "own" ? null : keeper.Town,
                    ["name"] = keeper.Name, ["level"] = Level(keeper.State),
                    ["storageSlot"] = CharacterSlot(keeper), ["portraitKey"] = keeper.PortraitKey,
                    ["portraitCurrent"] = keeper.PortraitCurrent, ["companions"] = Companions(keeper.State),
                    ["armor"] = EquippedArmor(keeper.State)
                });
            return new JObject { ["publicTowns"] = open, ["towns"] = list, ["keepers"] = keepers };
        }

        /// <summary>
        /// The companions of data/rules.json, named as this Keeper's save names them; the one his save chose
        /// travels (the dog, "slinky", when none is chosen), and a bat that left is not listed.
        /// </summary>
        private JArray Companions(JObject state) => new JArray(rules["companions"].Where(c => (string)c["kind"] != "bat" || (bool?)state["batDeparted"] != true).Select(c =>
        {
            var pet = (JObject)c.DeepClone();
            pet["name"] = state[(string)c["kind"]]?["name"];
            pet["active"] = ((string)c["kind"] == "dog" ? "slinky" : (string)c["kind"]) == ((string)state["activeCompanion"] ?? "slinky");
            return pet;
        }));

        private JObject TownRow(string id, string name, bool owner, int members, Account account)
        {
            string key = id == "own" ? "own:" + account.Id : id;
            int online = !towns.TryGetValue(key, out var found) ? 0 : found.Public ? found.Admitted.Count : found.Presence.Values.Count(p => NowMs - (long)p["at"] < 15000);
            bool open = found?.Public == true;
            return new JObject
            {
                ["id"] = id, ["name"] = name, ["owner"] = owner, ["full"] = open && online >= (int)rules["maxPlayers"],
                ["maxPlayers"] = (int)rules["maxPlayers"], ["onlinePlayers"] = online, ["members"] = members, ["public"] = open
            };
        }

        private static JArray EquippedArmor(JObject state)
        {
            var list = new JArray();
            foreach (var slot in (state["equippedArmor"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (state["armorItems"]?[(string)slot.Value] is JObject item)
                    list.Add(new JObject { ["id"] = slot.Value, ["slot"] = slot.Name, ["armor"] = item["armor"] ?? 0 });
            // The Keeper's own outfit pieces that a moonshard armoured, where no bag item is worn in their slot.
            foreach (var piece in (state["mooncraft"]?["outfitArmor"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (state["equippedArmor"]?[piece.Name.Split(':')[1]] == null)
                    list.Add(new JObject { ["id"] = piece.Name, ["slot"] = piece.Name.Split(':')[1], ["armor"] = piece.Value["armor"] ?? 0 });
            return list;
        }

        private JObject SelectTown(Call call)
        {
            var account = SignedIn(call);
            string mode = call.Text("mode"), id = mode == "own" ? "own" : call.Text("townId");
            if (id != "own" && !(id != null && !id.StartsWith("own:") && towns.TryGetValue(id, out var shared) && shared.Members.Contains(account.Id)))
                throw new ApiError(403, "You are not a member of that town.");
            var session = call.Session;
            session.TownId = id; session.Keeper = null; session.Token = null;
            return new JObject { ["playTown"] = new JObject { ["id"] = id }, ["characters"] = Characters(account, id), ["csrf"] = session.Csrf };
        }

        private JArray Characters(Account account, string townId) => new JArray(account.Keepers.Where(k => k.Town == townId).Select(k => new JObject
        {
            ["slot"] = k.Slot, ["exists"] = true, ["level"] = Level(k.State), ["name"] = k.Name, ["character"] = k.State["character"]
        }));

        /// <summary>The Keeper session the client adopts: slot, token, save and town.</summary>
        private void KeeperSession(Session session, JObject reply)
        {
            var keeper = session.Keeper;
            reply["csrf"] = session.Csrf;
            reply["characterSlot"] = CharacterSlot(keeper);
            reply["characterToken"] = session.Token;
            reply["save"] = new JObject { ["revision"] = keeper.Revision, ["state"] = keeper.State.DeepClone() };
            reply["characters"] = Characters(session.Account, keeper.Town);
            reply["playTown"] = new JObject { ["id"] = keeper.Town };
        }

        private static string ChosenTown(Call call) => call.Session.TownId ?? throw new ApiError(409, "Choose your town first.");

        private JObject SelectKeeper(Call call)
        {
            var account = SignedIn(call);
            string townId = ChosenTown(call), slot = call.Text("slot");
            var keeper = account.Keepers.FirstOrDefault(k => k.Slot == slot && k.Town == townId)
                ?? throw new ApiError(422, "There is no Keeper in that slot in this town.");
            call.Session.Keeper = keeper; call.Session.Token = Token();
            var reply = new JObject();
            KeeperSession(call.Session, reply);
            if ((bool?)call.Body["includeStartup"] == true)
                reply["startup"] = new JObject
                {
                    ["version"] = 1, ["dashboard"] = Dashboard(account, call.Session),
                    ["quests"] = Quests(keeper), ["recipes"] = Recipes()
                };
            return reply;
        }

        /// <summary>
        /// Delivers, once, what an administrator queued for the account's Keeper in data/grants/&lt;username&gt;.json:
        /// {"grant": {"wood": 5}} adds supplies; {"relocate": {"x": 310, "y": 62, "unityHeight": 0}} moves the
        /// Keeper there (x = -unityX * 31, y = unityZ * 31), as an administrator's relocation.
        /// </summary>
        private JObject GrantSync(Call call)
        {
            var keeper = Selected(call);
            string file = Path.Combine(grants, keeper.Owner.Username.ToLowerInvariant() + ".json");
            if (!File.Exists(file)) return new JObject { ["changed"] = false, ["revision"] = keeper.Revision };
            var queued = JObject.Parse(File.ReadAllText(file));
            File.Delete(file);
            GiveAll(keeper.State, queued["grant"] as JObject);
            var place = queued["relocate"] as JObject;
            if (place != null)
            {
                MoveTo(keeper.State, place);
                keeper.State["scene"] = "outside";
                keeper.State["adminUnstick"] = new JObject { ["id"] = Next("relocation"), ["scene"] = "outside", ["player"] = keeper.State["player"].DeepClone() };
            }
            return Saved(keeper, true, new JObject { ["changed"] = true, ["relocated"] = place != null });
        }

        /// <summary>A place in a public town, while it has one free.</summary>
        private JObject EnterTown(Call call)
        {
            var keeper = Selected(call);
            var place = TownOf(call.Session);
            if (!call.Session.PublicTowns) throw new ApiError(409, "This town is not public.");
            if (!place.Admitted.Contains(keeper) && place.Admitted.Count >= (int)rules["maxPlayers"]) throw new ApiError(409, "This town is full.");
            place.Admitted.Add(keeper);
            return new JObject { ["entered"] = true, ["townId"] = call.Session.TownId };
        }

        private JObject CreateKeeper(Call call)
        {
            var account = SignedIn(call);
            string townId = ChosenTown(call), name = (call.Text("characterName") ?? "").Trim(), character = call.Text("character");
            if (name.Length == 0 || name.Length > 24) throw new ApiError(422, "Choose a name of 1 to 24 characters.");
            if (character != "male" && character != "female") throw new ApiError(422, "Choose Male or Female.");
            string slot = Enumerable.Range(1, 8).Select(n => n.ToString()).FirstOrDefault(s => account.Keepers.All(k => k.Slot != s))
                ?? throw new ApiError(422, "All eight Keeper slots are in use.");
            var state = (JObject)rules["starter"].DeepClone();
            state["character"] = character; state["characterName"] = name;
            state["characterLook"] = call.Text("characterLook") ?? "";
            state["characterHat"] = call.Text("characterHat") ?? "none";
            state["outfitColors"] = call.Body["outfitColors"] as JObject ?? new JObject();
            state["skirtStyle"] = call.Text("skirtStyle") ?? "high-low";
            var keeper = new Keeper { Owner = account, Slot = slot, Town = townId, State = state };
            account.Keepers.Add(keeper);
            call.Session.Keeper = keeper; call.Session.Token = Token();
            var reply = new JObject();
            KeeperSession(call.Session, reply);
            return reply;
        }

        private JObject DeleteKeeper(Call call)
        {
            var account = SignedIn(call);
            string townId = ChosenTown(call), slot = call.Text("slot");
            if (call.Text("confirm") != "DELETE") throw new ApiError(422, "Type DELETE to confirm.");
            var keeper = account.Keepers.FirstOrDefault(k => k.Slot == slot && k.Town == townId)
                ?? throw new ApiError(422, "There is no Keeper in that slot in this town.");
            if (call.Int("revision") != keeper.Revision) throw new ApiError(409, "A newer save exists. Reload the server save.");
            if (call.Text("name") != keeper.Name) throw new ApiError(422, "The Keeper's name does not match.");
            account.Keepers.Remove(keeper);
            if (call.Session.Keeper == keeper) { call.Session.Keeper = null; call.Session.Token = null; }
            return new JObject { ["deletedSlot"] = slot };
        }

        private JObject Save(Call call)
        {
            var keeper = Writing(call);
            if (!(call.Body["state"] is JObject state) || !(state["player"] is JObject))
                throw new ApiError(400, "A save needs a state with a player position.");
            keeper.State = state;
            keeper.Revision++;
            return new JObject { ["revision"] = keeper.Revision };
        }

        private JObject Portrait(Call call)
        {
            var keeper = Selected(call);
            if (call.Text("slot") != CharacterSlot(keeper) || call.Text("key") != keeper.PortraitKey)
                throw new ApiError(422, "That portrait is for another Keeper look.");
            byte[] png;
            try { png = Convert.FromBase64String(call.Text("png") ?? ""); }
            catch (FormatException) { throw new ApiError(400, "The portrait is not base64."); }
            if (png.Length == 0 || png.Length > 1048576) throw new ApiError(422, "The portrait must be a PNG of at most 1 MiB.");
            keeper.PortraitCurrent = true;
            return new JObject { ["saved"] = true };
        }

        // ---- shared town membership ----

        /// <summary>The one invited (not public) shared town the account owns or has joined.</summary>
        private Town Belonging(Account account) => towns.Values.FirstOrDefault(t => !t.Id.StartsWith("own:") && !t.Public && t.Members.Contains(account.Id));

        private JObject Membership(Account account, string code = null, string recipient = null)
        {
            var owned = Belonging(account);
            var members = new JArray();
            foreach (var id in owned?.Members ?? Enumerable.Empty<string>())
            {
                var member = accounts.First(a => a.Id == id);
                members.Add(new JObject { ["username"] = member.Username, ["online"] = owned.Presence.Keys.Any(k => k.Owner == member && NowMs - (long)owned.Presence[k]["at"] < 15000) });
            }
            return new JObject
            {
                ["town"] = owned == null ? null : new JObject { ["id"] = owned.Id, ["name"] = owned.Name, ["ownerId"] = owned.OwnerId, ["maxPlayers"] = (int)rules["maxPlayers"] },
                ["members"] = members, ["inviteCode"] = code, ["recipient"] = recipient
            };
        }

        private JObject ManageTown(Call call)
        {
            var account = SignedIn(call);
            var owned = Belonging(account);
            switch (call.Text("command"))
            {
                case "create":
                    string name = (call.Text("name") ?? "").Trim();
                    if (name.Length == 0 || name.Length > 32) throw new ApiError(422, "Choose a town name of 1 to 32 characters.");
                    if (owned != null) throw new ApiError(422, "You already belong to a shared town.");
                    var created = new Town { Id = Next("town"), Name = name, OwnerId = account.Id };
                    created.Members.Add(account.Id);
                    towns.Add(created.Id, created);
                    return Membership(account);
                case "join":
                    string code = (call.Text("code") ?? "").Trim();
                    if (owned != null) throw new ApiError(422, "You already belong to a shared town.");
                    var invited = towns.Values.FirstOrDefault(t => t.Invites.TryGetValue(account.Username.ToLowerInvariant(), out var c) && c == code)
                        ?? throw new ApiError(422, "That invitation code is not valid for this account.");
                    invited.Invites.Remove(account.Username.ToLowerInvariant());
                    invited.Members.Add(account.Id);
                    return Membership(account);
                case "invite":
                case "revoke":
                    if (owned?.OwnerId != account.Id) throw new ApiError(403, "Only a town's owner manages its invitations.");
                    string username = (call.Text("username") ?? "").Trim().ToLowerInvariant();
                    if (username.Length == 0) throw new ApiError(422, "Name the player to invite.");
                    if (call.Text("command") == "revoke") { owned.Invites.Remove(username); return Membership(account); }
                    string invite = Token() + Token(); // 64 characters, the length the client takes
                    owned.Invites[username] = invite;
                    return Membership(account, invite, username);
                default:
                    throw new ApiError(400, "Unknown town command.");
            }
        }
    }
}
