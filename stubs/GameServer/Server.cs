// Stands in for the game server: the HTTP JSON API the game client reaches at
// http://127.0.0.1:33923/play/api/index.php?action=<name> when started with
// -veldador-private-npc-test. Accounts, towns, Keepers and their saves live in memory; the small
// catalog beside it (data/*.json) describes the town. It listens on 127.0.0.1 only and stops by
// itself after some hours (first argument, default 4).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal static class Program
    {
        internal const string Prefix = "http://127.0.0.1:33923/play/api/";
        internal const string Origin = "http://127.0.0.1:33923";

        private static int Main(string[] args)
        {
            double hours = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 4;
            var server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var deadline = DateTime.UtcNow.AddHours(hours);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(Prefix);
                listener.Start();
                Console.WriteLine("Game server stand-in on " + Prefix + "index.php until " + deadline.ToString("u"));
                // Bounded: the loop looks at the clock at least once a second and ends at the deadline.
                System.Threading.Tasks.Task<HttpListenerContext> next = null;
                while (DateTime.UtcNow < deadline)
                {
                    next = next ?? listener.GetContextAsync();
                    if (!next.Wait(TimeSpan.FromSeconds(1))) continue;
                    var context = next.Result;
                    next = null;
                    ThreadPool.QueueUserWorkItem(_ => server.Handle(context));
                }
                listener.Stop();
            }
            Console.WriteLine("Game server stand-in stopped.");
            return 0;
        }
    }

    /// <summary>A refused request: the status code and the text sent back as {error}.</summary>
    internal sealed class ApiError : Exception
    {
        internal readonly int Status;
        internal ApiError(int status, string message) : base(message) { Status = status; }
    }

    internal sealed class Account
    {
        internal string Id, Username, Password;
        internal readonly List<Keeper> Keepers = new List<Keeper>();
    }

    internal sealed class Keeper
    {
        internal Account Owner;
        internal string Slot, Town; // Town: "own" or a shared town id
        internal int Revision = 1;
        internal JObject State;
        internal string PortraitKey = "portrait-1";
        internal bool PortraitCurrent;
        internal JObject Original; // the save kept aside during a developer test
        internal string TestQuest;
        internal string Name => (string)State["characterName"];
    }

    internal sealed class Town
    {
        internal string Id, Name, OwnerId;
        internal bool Public;                                  // Keepers enter and leave it (public-town-enter/-leave)
        internal readonly HashSet<Keeper> Admitted = new HashSet<Keeper>();
        internal readonly HashSet<string> Members = new HashSet<string>();
        internal readonly Dictionary<string, string> Invites = new Dictionary<string, string>(); // username -> code
        internal readonly List<JObject> Chat = new List<JObject>();
        internal readonly JObject Wildlife = new JObject();   // shared wildlife records
        internal readonly JObject Piles = new JObject();      // shared gathering piles by patch id
        internal readonly JArray Drops = new JArray();        // ground bags
        internal readonly JObject NpcClocks = new JObject();  // held villagers
        internal readonly JObject NpcFights = new JObject();  // villager fights by villager id
        internal readonly JObject BossFights = new JObject(); // cave boss fights by boss id
        internal readonly Dictionary<Keeper, JObject> Presence = new Dictionary<Keeper, JObject>();
    }

    internal sealed class Session
    {
        internal string Id, Csrf, TownId, Token;
        internal bool PublicTowns;                              // the towns' form the game last read
        internal Account Account;
        internal Keeper Keeper;
    }

    /// <summary>One request: its session, method and JSON body (null for GET).</summary>
    internal sealed class Call
    {
        internal Session Session;
        internal JObject Body;
        internal HttpListenerRequest Request;
        internal bool Post => Body != null;
        internal string Text(string key) => (string)Body?[key];
        internal int Int(string key) => (int?)Body?[key] ?? throw new ApiError(400, "Missing " + key + ".");
    }

    internal sealed partial class Server
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly List<Account> accounts = new List<Account>();
        private readonly Dictionary<string, Town> towns = new Dictionary<string, Town>();
        private readonly Dictionary<string, Func<Call, JObject>> gets = new Dictionary<string, Func<Call, JObject>>();
        private readonly Dictionary<string, Func<Call, JObject>> posts = new Dictionary<string, Func<Call, JObject>>();
        private readonly JObject recipes, townData, rules; // the catalog in data/*.json
        private JObject quests;                            // data/quests.json, read again when it changes
        private readonly string questFile, grants, developers; // grants: data/grants, what an administrator queued
        private DateTime questsWritten;
        private int serial, publication;

        internal Server(string data)
        {
            questFile = Path.Combine(data, "quests.json");
            grants = Path.Combine(data, "grants");
            developers = Path.Combine(data, "developers.txt");
            Publish();
            recipes = Load(data, "recipes.json");
            townData = Load(data, "town.json");
            rules = Load(data, "rules.json");
            var commons = new Town { Id = "commons", Name = (string)rules["sharedTown"], Public = (bool?)rules["sharedTownPublic"] == true };
            towns.Add(commons.Id, commons);
            RegisterAccounts();
            RegisterCatalogs();
            RegisterCommands();
            RegisterTown();
        }

        /// <summary>Reads the quest file again when it has changed since, as a new publication.</summary>
        private void Publish()
        {
            var written = File.GetLastWriteTimeUtc(questFile);
            if (written == questsWritten) return;
            quests = JObject.Parse(File.ReadAllText(questFile));
            quests["publicationRevision"] = (++publication).ToString(CultureInfo.InvariantCulture);
            questsWritten = written;
        }

        private static JObject Load(string folder, string name) =>
            JObject.Parse(File.ReadAllText(Path.Combine(folder, name)));

        internal void Handle(HttpListenerContext context)
        {
            int status = 200;
            JObject reply;
            try
            {
                var request = context.Request;
                if (request.Url.AbsolutePath != "/play/api/index.php") throw new ApiError(404, "Not found.");
                string action = request.QueryString["action"] ?? "";
                JObject body = null;
                if (request.HttpMethod == "POST")
                {
                    string text;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                    try { body = JObject.Parse(text); }
                    catch (JsonException) { throw new ApiError(400, "The request body must be a JSON object."); }
                }
                else if (request.HttpMethod != "GET") throw new ApiError(405, "Method not allowed.");
                lock (gate)
                {
                    Publish();
                    var call = new Call { Session = SessionFor(context), Body = body, Request = request };
                    var table = body == null ? gets : posts;
                    if (!table.TryGetValue(action, out var handler))
                    {
                        if ((body == null ? posts : gets).ContainsKey(action)) throw new ApiError(405, "Method not allowed.");
                        throw new ApiError(404, "Unknown action.");
                    }
                    if (body != null)
                    {
                        // Browser-style CSRF protection: same-origin POSTs carrying the session token.
                        if (request.Headers["Origin"] != Program.Origin) throw new ApiError(403, "Cross-origin request refused.");
                        if (request.Headers["X-CSRF-Token"] != call.Session.Csrf) throw new ApiError(403, "Your session expired. Sign in again.");
                    }
                    reply = handler(call);
                }
            }
            catch (ApiError error) { status = error.Status; reply = new JObject { ["error"] = error.Message }; }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                status = 500; reply = new JObject { ["error"] = "The server stand-in failed: " + error.Message };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception error) { Console.Error.WriteLine("Reply not sent: " + error.Message); }
        }

        /// <summary>The cookie-bound session; a request without one gets a fresh session and cookie.</summary>
        private Session SessionFor(HttpListenerContext context)
        {
            string id = context.Request.Cookies["veldador_session"]?.Value;
            if (id != null && sessions.TryGetValue(id, out var known)) return known;
            var session = new Session { Id = Token(), Csrf = Token() };
            sessions.Add(session.Id, session);
            context.Response.AppendHeader("Set-Cookie", "veldador_session=" + session.Id + "; Path=/play/api/; HttpOnly; SameSite=Strict");
            return session;
        }

        private static string Token() => Guid.NewGuid().ToString("N");
        private string Next(string prefix) => prefix + "-" + (++serial).ToString(CultureInfo.InvariantCulture);
        internal static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        internal static double NowS => NowMs / 1000.0;

        // ---- session guards ----

        private static Account SignedIn(Call call)
        {
            var account = call.Session.Account ?? throw new ApiError(401, "Sign in first.");
            if (call.Post && call.Body["playerId"] != null && (string)call.Body["playerId"] != account.Id)
                throw new ApiError(403, "That request belongs to another account.");
            return account;
        }

        /// <summary>The selected Keeper; the slot and token headers must name it.</summary>
        private static Keeper Selected(Call call)
        {
            SignedIn(call);
            var keeper = call.Session.Keeper ?? throw new ApiError(409, "Select a Keeper first.");
            if (call.Request.Headers["X-Character-Slot"] != CharacterSlot(keeper) ||
                call.Request.Headers["X-Character-Token"] != call.Session.Token)
                throw new ApiError(409, "The active Keeper session changed. Sign in again.");
            return keeper;
        }

        /// <summary>A write names the revision it read; an older one is refused unchanged.</summary>
        private static Keeper Writing(Call call)
        {
            var keeper = Selected(call);
            if (call.Int("revision") != keeper.Revision) throw new ApiError(409, "A newer save exists. Reload the server save.");
            return keeper;
        }

        internal static string CharacterSlot(Keeper keeper) => keeper.Town == "own" ? keeper.Slot : keeper.Slot + "@" + keeper.Town;

        /// <summary>Own towns are per account; shared towns are global.</summary>
        private Town TownOf(Session session)
        {
            string key = session.TownId == "own" ? "own:" + session.Account.Id : session.TownId;
            if (!towns.TryGetValue(key, out var found))
                towns.Add(key, found = new Town { Id = key, Name = session.Account.Username + "'s town", OwnerId = session.Account.Id });
            return found;
        }

        private bool Shared(Session session) => session.TownId != "own";

        // ---- save helpers ----

        private static JObject Section(JObject state, string name)
        {
            if (!(state[name] is JObject section)) state[name] = section = new JObject();
            return section;
        }

        /// <summary>Coins, raw moonshards and experience sit on the save itself; the rest in its inventory.</summary>
        private static bool Counter(string key) => key == "coins" || key == "moonshards" || key == "xp";

        internal static int Count(JObject state, string key) =>
            key == "coin" ? Count(state, "coins") : Counter(key) ? (int?)state[key] ?? 0 : (int?)state["inventory"]?[key] ?? 0;

        internal static void Give(JObject state, string key, int amount)
        {
            if (key == "coin") key = "coins";
            if (Counter(key)) { state[key] = Count(state, key) + amount; return; }
            var inventory = Section(state, "inventory");
            int total = Count(state, key) + amount;
            if (total > 0) inventory[key] = total; else inventory.Remove(key);
        }

        /// <summary>Takes every listed amount, or nothing at all when one is short.</summary>
        internal static void Take(JObject state, JObject cost)
        {
            if (cost == null) return;
            foreach (var item in cost.Properties())
                if (Count(state, item.Name) < (int)item.Value)
                    throw new ApiError(422, "Not enough " + item.Name + ". Nothing was used.");
            foreach (var item in cost.Properties()) Give(state, item.Name, -(int)item.Value);
        }

        private static void GiveAll(JObject state, JObject items)
        {
            foreach (var item in items?.Properties() ?? Enumerable.Empty<JProperty>()) Give(state, item.Name, (int)item.Value);
        }

        private int Level(JObject state) => 1 + (int)(((double?)state["xp"] ?? 0) / (int)rules["xpPerLevel"]);

        /// <summary>The usual command reply: the saved state and its revision, plus extras.</summary>
        private static JObject Saved(Keeper keeper, bool changed, JObject extra = null)
        {
            if (changed) keeper.Revision++;
            var reply = new JObject { ["state"] = keeper.State.DeepClone(), ["revision"] = keeper.Revision };
            foreach (var item in extra?.Properties() ?? Enumerable.Empty<JProperty>()) reply[item.Name] = item.Value;
            return reply;
        }
    }
}
