/*
 * Keeps the client's session with the game server for a Unity scene: sign-in, town and Keeper
 * selection, the authoritative save (State plus its revision) and every command that changes it.
 * Exchanges wrapped by Run share one gate: a call that finds the gate taken is dropped, not
 * queued. Foreground work waits for an in-flight background refresh, and a failed mutation sets
 * Blocked and queues a read-only recovery that Update drives. Each adopted state bumps Generation,
 * and async paths capture account, slot, town or connection before awaiting and discard replies if
 * any of them changed. Unity positions map to server coordinates as x = -unity.x*31, y =
 * unity.z*31.
 */
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Veldador.Workshop
{
    /// <summary>
    /// The calls must come in order: Login, then SelectTown, then Select or CreateKeeper, after
    /// which Ready and Online allow Keeper commands.
    /// </summary>
    public sealed class WorkshopSession : MonoBehaviour
    {
        /// <summary>
        /// Key for this cave in the gathering environment's dungeons map, the dungeon field of NPC
        /// combat requests and the scene name sent in presence while InDungeon.
        /// </summary>
        public const string CaveSceneId = "cinder-hollows";
        /// <summary>
        /// The town:slot pair recorded when PrepareDungeon saved a return position; InDungeon
        /// compares it with the live DungeonIdentity, so changing town or Keeper ends dungeon
        /// presence without any call to SetDungeonPresence.
        /// </summary>
        string dungeonIdentity;
        /// <summary>
        /// Passed to ApiFactory on each Login and built into TownPreferenceKey, so the remembered
        /// town is kept separately for each endpoint and account.
        /// </summary>
        public string endpoint = "https://game.example/play/api/index.php";
        /// <summary>
        /// Login disposes any previous connection and builds a new one through this factory, so a
        /// replacement delegate changes the connection type for every later request.
        /// </summary>
        internal System.Func<string, WorkshopApi> ApiFactory =
            address => new WorkshopApi(address);
        public Transform player;
        /// <summary>
        /// Null before Login and after DisconnectNow; its Csrf, Slot and Token are rewritten from
        /// server replies, and several methods keep a copy of this reference to detect a rebinding
        /// while a request is awaited.
        /// </summary>
        WorkshopApi api;
        /// <summary>
        /// Replaced whole whenever the server returns a new save and never edited in place;
        /// SaveCurrentPosition edits a deep clone and installs it only after the save succeeds.
        /// </summary>
        public JObject State { get; private set; }
        /// <summary>
        /// Save revision sent with every write and taken back from each reply that carries a state;
        /// Adopt treats 0 (no revision in the reply) as a Keeper without a save and rejects it.
        /// </summary>
        int revision;
        public JObject Account { get; private set; }
        public JObject Dashboard { get; private set; }
        public string SelectedSlot { get; private set; }
        /// <summary>
        /// True only when the process was started with the given command-line switch; it makes Run
        /// raise Changed after every exchange, even when its notifyChanged predicate reports
        /// nothing new.
        /// </summary>
        internal static readonly bool NotifyUnchangedRefreshes =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-veldador-legacy-refresh-notifications") >= 0;
        public JObject Quests { get; private set; } = new JObject();
        public JObject Recipes { get; private set; } = new JObject();
        public JArray Characters { get; private set; } = new JArray();

        public event System.Action Changed;
        public event System.Action<string> QuestAccepted;

        public string SelectedCharacter => (string)State?["character"];
        /// <summary>
        /// Existing Keepers ordered by level, highest first, with a missing level counted as 1;
        /// SelectTown loads the first one automatically, and ties keep the server's order because
        /// OrderByDescending is stable.
        /// </summary>
        public IOrderedEnumerable<JToken> SelectionKeepers => this.Characters
            .Where(k => (bool?)k["exists"] == true).OrderByDescending(k => (int?)k["level"] ?? 1);
        public bool Busy { get; private set; }
        // Background work runs under the same gate but does not count as
        // blocking foreground work.
        public bool IsWorking => foregroundQueued || (Busy && backgroundCompletion == null);
        /// <summary>
        /// Set by Run when a mutation fails with anything but HTTP 400 or 422, and by
        /// AdminUnstickResult; while set, Run skips every call not flagged as recovery. Reload,
        /// SelectTown, a successful recovery, a changed grant sync and DisconnectNow clear it.
        /// </summary>
        public bool Blocked { get; private set; }
        public bool Ready { get; private set; }
        public bool Online => State != null;
        public string Status { get; private set; } = "Sign in to continue your saved Keeper.";
        /// <summary>
        /// Incremented each time State is replaced or the binding is cleared; callers take a copy
        /// before a command and compare afterwards, because Command and Run swallow failures and
        /// give no other success signal.
        /// </summary>
        public int Generation { get; private set; }
        public JObject Gathering { get; private set; }
        public JObject SharedMaterials { get; private set; }
        public JArray TownPeers { get; private set; } = new JArray();
        // Local receipt time of the cached peer snapshot, not a server timestamp.
        public System.DateTime TownPresenceReceivedAt { get; private set; }
        public bool GatheringConnected { get; private set; }
        public JArray DeveloperTestQuests { get; private set; } = new JArray();

        public bool PublicTowns => (bool?)Dashboard?["publicTowns"] == true;
        public string SelectedTownId { get; private set; }

        /// <summary>
        /// While in the cave, saves persist the recorded return point instead of the live position,
        /// so a reloaded Keeper resumes outside.
        /// </summary>
        Vector3 PersistentPlayerPosition => InDungeon ? DungeonReturnPosition : player.position;

        /// <summary>
        /// Drops every shared-town snapshot tied to the current binding; resetting lastPresence to
        /// its default makes the next staleness check in GatherMaterial and the delay check in
        /// GroundDropAction treat presence as long expired.
        /// </summary>
        void ResetGathering()
        {
            TownPeers = new JArray();
            TownPresenceReceivedAt = default;
            GroundDrops = null;
            SharedNpcRoutes = null;
            Gathering = null;
            SharedMaterials = null;
            GatheringConnected = false;
            lastPresence = default;
        }

        /// <summary>
        /// Runs as a background, non-mutating exchange, so failures never block. The gathering
        /// environment is fetched once per binding (while Gathering is null); shared mode then
        /// sends presence. It returns false when the Keeper isn't loaded, when Run skips the call
        /// because the gate is taken, or on any error, and in each of those cases
        /// GatheringConnected is cleared.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefreshGathering()
        {
            var success = false;
            var previousStatus = Status;
            await Run(async () =>
            {
                if (!Ready || !Online) return;
                if (Gathering == null)
                {
                    JObject state;
                    // A 404 or 405 here means the server lacks the endpoint; the replacement
                    // exception's message becomes Status through Run's catch.
                    try { state = await api.Request("unity-gathering", null); }
                    catch (WorkshopApiException error) when (
                        error.Status == 404 || error.Status == 405)
                    { throw new System.InvalidOperationException("Upload the Unity gathering API update to the server first."); }
                    // The environment is accepted only with a patches array, a serverNow value and
                    // a mode of solo or shared; anything else is reported without caching
                    // Gathering, so the next call fetches again.
                    if (!(state["patches"] is JArray) || state["serverNow"] == null ||
                        ((string)state["mode"] != "solo" && (string)state["mode"] != "shared"))
                    { throw new System.InvalidOperationException("Install the Unity gathering server update first."); }
                    Gathering = state;
                }
                // Solo gathering needs no presence; shared gathering claims require a recent
                // presence on the server side of this connection.
                if ((string)Gathering["mode"] == "shared") await GatheringPresence();
                GatheringConnected = true;
                success = true;
                // Put back the Status seen before the call, so a successful background refresh
                // leaves the visible message unchanged.
                Status = previousStatus;
            }, false, false, true);
            if (!success) GatheringConnected = false;
            return success;
        }

        /// <summary>
        /// Refuses unless the slot is the selected one, the confirmation text matches exactly and
        /// no work is running. The town id is captured first because ClearTown nulls
        /// SelectedTownId; after a confirmed delete the same town is selected again so its Keeper
        /// list and auto-selection are rebuilt.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DeleteKeeper(string slot, string name, string confirmation)
        {
            if (!Ready || IsWorking || Blocked || slot != SelectedSlot || confirmation != "DELETE") return false;
            var town = SelectedTownId;
            var deleted = false;
            await Run(async () =>
            {
                var response = await api.Request("character-delete", new JObject
                {
                    ["playerId"] = Account["id"], ["slot"] = slot, ["name"] = name,
                    ["revision"] = revision, ["confirm"] = confirmation
                });
                // An unconfirmed delete is thrown as InvalidOperationException, which is not a 400
                // or 422, so Run marks the session Blocked.
                if ((string)response["deletedSlot"] != slot)
                    throw new System.InvalidOperationException("The server did not confirm deletion.");
                deleted = true;
                // The selected Keeper is gone, so its binding is dropped; this also sets
                // ChoosingTown, which SelectTown needs to accept the reselect below.
                ClearTown(); ResetWildlife();
                Dashboard = await api.Request("account-dashboard");
                Status = "Keeper deleted.";
            }, true);
            // When the delete left the session Blocked, the binding is cleared and the screen
            // redrawn; TickRecovery then sees the town and slot differ from the recorded ones and
            // cancels the queued recovery.
            if (Blocked) { ClearTown(); ResetWildlife(); Changed?.Invoke(); }
            else if (deleted) await SelectTown(town);
            return deleted;
        }

        public bool DeveloperTestingAllowed => Online && (bool?)Quests?["developerTesting"]?["allowed"] == true;

        public bool DeveloperTestingActive =>
            DeveloperTestingAllowed && (bool?)Quests?["developerTesting"]?["active"] == true;

        /// <summary>
        /// A non-mutating read that does nothing unless testing is allowed; the returned status is
        /// written into the live Quests object, which DeveloperTestingActive then reads.
        /// </summary>
        public async System.Threading.Tasks.Task LoadDeveloperTests()
        {
            await Run(async () =>
            {
                if (!DeveloperTestingAllowed) return;
                var response = await api.Request("developer-tests");
                DeveloperTestQuests = response["quests"] as JArray ?? new JArray();
                Quests["developerTesting"] = response["status"];
                Status = "Choose a published quest to test on this Keeper.";
            }, false);
        }

        /// <summary>
        /// Asks the server to create the test Keepers, then refreshes Dashboard so the new Keepers
        /// appear in the keeper lists; a failure other than 400 or 422 blocks the session.
        /// </summary>
        public async System.Threading.Tasks.Task CreateResurrectionKeepers()
        {
            await Run(async () =>
            {
                if (!DeveloperTestingAllowed)
                    throw new System.InvalidOperationException("Developer access is unavailable.");
                await api.Request("developer-tests", new JObject
                {
                    ["playerId"] = Account["id"],
                    ["command"] = "create-resurrection-keepers"
                });
                Dashboard = await api.Request("account-dashboard");
                Status = "Vampire Rez Test and Lycan Rez Test are ready. Sign out and select either Keeper in your own town.";
            }, true);
        }

        /// <summary>
        /// Same flow as CreateResurrectionKeepers with a different server command: create, then
        /// refresh Dashboard for the Keeper lists.
        /// </summary>
        public async System.Threading.Tasks.Task CreateRevealKeeper()
        {
            await Run(async () =>
            {
                if (!DeveloperTestingAllowed)
                    throw new System.InvalidOperationException("Developer access is unavailable.");
                await api.Request("developer-tests", new JObject
                {
                    ["playerId"] = Account["id"],
                    ["command"] = "create-reveal-keeper"
                });
                Dashboard = await api.Request("account-dashboard");
                Status = "Reveal Quest Test is ready. Sign out and select it in your own town. Start the reveal at the Manor.";
            }, true);
        }

        /// <summary>
        /// The command sent is chosen with defeat taking precedence: defeat and restore both true
        /// sends defeat; restore alone sends restore; neither sends prepare. The current position
        /// is saved first so the server's copy matches the scene, and each call carries a fresh
        /// request id.
        /// </summary>
        public async System.Threading.Tasks.Task RunDeveloperTest(
            string questId, int level, bool restore = false, bool defeat = false)
        {
            await Run(async () =>
            {
                if (!DeveloperTestingAllowed)
                    throw new System.InvalidOperationException("Developer access is unavailable.");
                await SaveCurrentPosition();
                var response = await api.Request("developer-tests", new JObject
                {
                    ["playerId"] = Account["id"], ["revision"] = revision,
                    ["requestId"] = System.Guid.NewGuid().ToString(),
                    ["command"] = defeat ? "defeat" :
                        restore ? "restore" : "prepare",
                    ["questId"] = questId, ["level"] = level
                });
                // The reply supplies State, revision, Quests and Recipes at once; the whole reply
                // becomes Quests, so quest readers find chains at its top level.
                State = response["state"] as JObject
                    ?? throw new System.InvalidOperationException("Missing authoritative state.");
                revision = (int)response["revision"];
                Quests = response;
                Recipes = response["recipeCatalog"] as JObject ?? new JObject();
                // A test grant changes the authoritative revision without
                // changing Quests. Rebuild the exchange before any pickup.
                if (!defeat) ResetWildlife();
                var game = Veldador.Game.GameFlow.Current;
                // Incremented before the restore handling below, so components reading Generation
                // during the move already see the new state.
                ++Generation;
                // Restoring first stops approach, loot and map travel and leaves combat, then
                // places the Keeper at the saved location, falling back to the spawn point when
                // TryRestore reports false; the companion and camera are reset last so they follow
                // the final position.
                if (game != null && restore)
                {
                    game.GetComponent<Veldador.Game.GatheringApproach>()?.Stop();
                    game.GetComponent<Veldador.Game.WildlifeLoot>()?.Cancel();
                    game.player.GetComponent<Veldador.Game.TownMapTravel>()?.Cancel();
                    // Test encounters are temporary; leave combat before
                    // restoring the Keeper's saved location.
                    game.GetComponent<Veldador.Game.WildlifeCombat>()?.LeaveCombat();
                    if (!Veldador.Game.SavedKeeperLocation.TryRestore(
                        game.player, State)) game.player.ResetToSpawn();
                    game.GetComponent<Veldador.Game.TravellingCompanion>()?.ResetFollow();
                    game.cameraRig?.SnapToTarget();
                }
                Dashboard = await api.Request("account-dashboard");
                Status = defeat ? "Test defeat applied. Normal resurrection will follow."
                    : restore ? "Original Keeper restored."
                        : "Developer test active. Finish & restore removes personal test changes.";
                // Only a prepared test counts as accepting the quest; restore and defeat raise no
                // QuestAccepted.
                if (!restore && !defeat) QuestAccepted?.Invoke(questId);
            }, true);
        }

        public bool DungeonPresenceActive { get; private set; }
        public UnityEngine.Vector3 DungeonReturnPosition { get; private set; }
        // Player-facing readiness text belonging to the transit scene. It is
        // intentionally session-scoped, not an authoritative save field.
        public string DungeonPreparationStatus { get; private set; }
        /// <summary>
        /// Example: town "own" and slot "2" give "own:2"; PrepareDungeon records this value and
        /// InDungeon requires it to still match.
        /// </summary>
        string DungeonIdentity => SelectedTownId + ":" + SelectedSlot;
        public bool InDungeon => DungeonPresenceActive && Online && Ready &&
            dungeonIdentity == DungeonIdentity;

        /// <summary>
        /// Three stages: the expedition quest must be in progress, the server must report cave boss
        /// version 1 (checked from cached Gathering, else fetched in a background read), then a
        /// foreground mutation saves the landing point as the return position.
        /// DungeonPreparationStatus tracks each stage. It returns true only when that save
        /// completed without cancellation.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> PrepareDungeon(
            UnityEngine.Vector3 landing, System.Threading.CancellationToken cancellation = default)
        {
            if (!CinderExpeditionReady)
            {
                Status = "Speak to Ashton outside the ruined estate and accept his five-warden expedition first.";
                DungeonPreparationStatus = Status;
                return false;
            }
            DungeonPreparationStatus = "Waiting for town synchronization…";
            // A null Gathering or a missing dungeon entry makes this false, which forces the fetch
            // below.
            var supported = (int?)Gathering?["dungeons"]?[CaveSceneId]
                ?["bossVersion"] == 1;
            if (!supported)
            {
                // A background Run is dropped while the gate is taken; supported then stays false
                // and the method returns false.
                await Run(async () =>
                {
                    if (!Ready || !Online || cancellation.IsCancellationRequested) return;
                    DungeonPreparationStatus = "Checking the server's cave support…";
                    var environment = await api.Request("unity-gathering");
                    supported = (int?)environment["dungeons"]?[CaveSceneId]
                        ?["bossVersion"] == 1;
                    if (!supported)
                        throw new System.InvalidOperationException(
                            "Upload the Cinder Hollows boss API update before entering from a saved game.");
                }, false, false, false);
            }
            if (!supported || Blocked || cancellation.IsCancellationRequested) return false;
            var saved = false;
            DungeonPreparationStatus = "Waiting to save your return position…";
            // A foreground mutation: it waits for background work, and a failed save blocks the
            // session.
            await Run(async () =>
            {
                if (!Ready || !Online || cancellation.IsCancellationRequested) return;
                DungeonPreparationStatus = "Saving your safe return position…";
                await SaveCurrentPosition(landing);
                // If cancelled after the save succeeded, the server already holds the landing
                // point, but it is not adopted as the return position and the method reports
                // failure.
                if (cancellation.IsCancellationRequested) return;
                DungeonReturnPosition = landing;
                dungeonIdentity = DungeonIdentity;
                saved = true;
            }, true, false, false);
            // The fallback message is written only when nothing else explains the failure: Run's
            // own error Status when Blocked, a cancellation, or other running work that made Run
            // skip the save.
            if (!saved && !Blocked && !cancellation.IsCancellationRequested && !IsWorking)
                DungeonPreparationStatus = "Cave entry could not finish. Step out of the portal and try again.";
            return saved;
        }

        /// <summary>
        /// Boss data is dropped on both entry and exit so a later snapshot is not mixed with an
        /// earlier one; resetting lastPresence makes the next staleness checks treat presence as
        /// expired.
        /// </summary>
        public void SetDungeonPresence(bool active)
        {
            DungeonPresenceActive = active;
            DungeonBosses = null;
            if (!active) dungeonIdentity = null;
            lastPresence = default;
        }
        /// <summary>
        /// Skips while any work holds the gate, so it never waits behind a foreground action.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshDungeonPresence()
        {
            if (!Ready || !Online || Busy || Blocked) return;
            await RefreshGathering();
        }

        /// <summary>
        /// Three routes: a quest pickup goes through quest-command, solo mode through a workshop
        /// command and shared mode through a town claim. For the first two, success is read from
        /// Generation changing, because Command returns normally even when Run absorbed a failure.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> GatherMaterial(
            JObject item, System.Action<int> collected = null)
        {
            if (!Ready || !Online || Busy || Blocked || !GatheringConnected) return false;
            if ((bool?)item["questPickup"] == true)
            {
                var before = Generation;
                await Command(new JObject
                {
                    ["command"] = "pickup", ["chainId"] = item["chainId"],
                    ["stepId"] = item["stepId"], ["resourceId"] = item["id"],
                    ["generation"] = item["generation"], ["run"] = item["run"],
                    ["progressRevision"] = item["progressRevision"]
                }, "quest-command");
                return Generation != before;
            }
            // GatheringConnected is only set after Gathering was cached, so Gathering is non-null
            // here.
            if ((string)Gathering["mode"] != "shared")
            {
                var before = Generation;
                await Command(new JObject
                {
                    ["command"] = "solo-gather", ["resourceId"] = item["id"],
                    ["point"] = new JObject { ["x"] = item["x"], ["y"] = item["y"] }
                });
                return Generation != before;
            }
            // Inventory count before the claim, with a missing entry counted as 0;
            // GatherRewardText.Received derives the reported amount from it and the new State.
            var priorCount = (int?)State?["inventory"]?[(string)item["type"]] ?? 0;
            var claimed = false;
            await Run(async () =>
            {
                await SaveCurrentPosition();
                // Gathering validates online presence; refresh it when stale.
                if ((System.DateTime.UtcNow - lastPresence).TotalSeconds > 5)
                    await GatheringPresence();
                var response = await api.Request("town", new JObject
                {
                    ["command"] = "gather", ["playerId"] = Account["id"],
                    ["revision"] = revision, ["connectionId"] = gatheringConnection,
                    ["resourceId"] = item["id"], ["generation"] = item["generation"]
                });
                // Keeps the previous materials snapshot when the reply carries none.
                SharedMaterials = response["resources"] as JObject ?? SharedMaterials;
                claimed = (bool?)response["claimed"] == true;
                // A lost race is not an error: Run finishes normally, nothing is blocked and the
                // method returns false.
                if (!claimed)
                {
                    Status = "Someone already collected that pile. Try another.";
                    return;
                }
                State = response["state"] as JObject
                    ?? throw new System.InvalidOperationException(
                        "Missing authoritative gathering state.");
                revision = (int)response["revision"];
                ++Generation;
                collected?.Invoke(
                    Veldador.Game.GatherRewardText.Received(
                        priorCount, State, (string)item["type"]));
                // A claim can advance quests and the keeper summary, so both are reread after the
                // state is adopted.
                Quests = await api.Request("quests");
                Dashboard = await api.Request("account-dashboard");
                Status = "Materials collected and saved.";
            }, true);
            return claimed;
        }

        /// <summary>
        /// Polls grants every 10 seconds of unscaled time, only when idle; the returned task is not
        /// awaited, and RefreshTestingGrants can push nextGrantCheck further out.
        /// </summary>
        void TickTestingGrants()
        {
            if (!Ready || !Online || Busy || foregroundQueued ||
                api == null || Time.unscaledTime < nextGrantCheck) return;
            nextGrantCheck = Time.unscaledTime + 10f;
            RefreshTestingGrants();
        }

        /// <summary>
        /// A background exchange flagged as recovery, so it still runs while Blocked and can lift
        /// the block when the server pushes a new state. The binding is captured first and the
        /// reply is dropped if the connection, account, slot, town or Generation changed meanwhile.
        /// Changed is raised only when a state was adopted or an error occurred.
        /// </summary>
        async System.Threading.Tasks.Task RefreshTestingGrants()
        {
            var changed = false;
            await Run(async () =>
            {
                var connection = api; var account = Account;
                var slot = SelectedSlot; var town = SelectedTownId;
                var generation = Generation;
                try
                {
                    // Sends the current revision and the administrator relocation id the client
                    // already holds in State.
                    var response = await connection.Request("grant-sync", new JObject
                    {
                        ["playerId"] = account["id"],
                        ["revision"] = revision,
                        ["adminUnstickProtocol"] = 1,
                        ["adminUnstickId"] = State?["adminUnstick"]?["id"]
                    });
                    if (api != connection || Account != account ||
                        SelectedSlot != slot || SelectedTownId != town ||
                        Generation != generation) return;
                    // An unchanged reply, or one without a state object, leaves the session as it
                    // is.
                    if ((bool?)response["changed"] != true ||
                        !(response["state"] is JObject next)) return;
                    State = next;
                    revision = (int)response["revision"];
                    ++Generation;
                    // A fresh authoritative state and revision replace whatever the blocked action
                    // left uncertain, so the block is lifted.
                    Blocked = false;
                    Status = (bool?)response["relocated"] == true
                        ? "Administrator relocation received."
                        : "Testing supplies received. Your inventory is updated.";
                    changed = true;
                }
                catch (WorkshopApiException error)
                    when (error.Status == 404 || error.Status == 503)
                {
                    // Deployment may not have reached this server yet.
                    nextGrantCheck = Time.unscaledTime + 120f;
                }
            }, false, true, true, () => changed);
        }

        // A server-issued drop binds claims to this exact exchange.
        public JObject GroundDrops { get; private set; }
        /// <summary>
        /// Ground bags need a loaded Keeper, an unblocked session, a connected shared-mode
        /// gathering and a server snapshot that enables drops.
        /// </summary>
        public bool CanDropItems => Ready && Online && !Blocked && GatheringConnected &&
            (string)Gathering?["mode"] == "shared" && (bool?)GroundDrops?["enabled"] == true;

        /// <summary>
        /// Example: a Unity point (2, 0.5, 3) is sent as x = -62, y = 93, unityHeight = 0.5.
        /// </summary>
        public System.Threading.Tasks.Task<bool> DropItem(string itemKey, int quantity, UnityEngine.Vector3 point)
            => GroundDropAction(new JObject
            {
                ["command"] = "drop-item", ["itemKey"] = itemKey, ["quantity"] = quantity,
                ["point"] = new JObject { ["x"] = -point.x * 31f, ["y"] = point.z * 31f,
                    ["unityHeight"] = point.y }
            });

        public System.Threading.Tasks.Task<bool> PickupDrop(JObject item)
            => GroundDropAction(new JObject { ["command"] = "pickup-drop", ["dropId"] = item["id"] });

        /// <summary>
        /// The availability check runs inside Run, after any background work finished. Presence is
        /// re-sent before the command so the server sees the current connection; a presence sent
        /// less than half a second earlier is first waited out. Example: last presence 0.2 s ago
        /// gives a wait of 0.3*1000+1 = 301 ms.
        /// </summary>
        async System.Threading.Tasks.Task<bool> GroundDropAction(JObject command)
        {
            var claimed = false;
            await Run(async () =>
            {
                if (!CanDropItems) { Status = "Ground bags are unavailable in this town."; return; }
                await SaveCurrentPosition();
                var priorPresenceTime = (System.DateTime.UtcNow - lastPresence).TotalSeconds;
                if (priorPresenceTime < .5d) await System.Threading.Tasks.Task.Delay(
                    (int)((.5d - priorPresenceTime) * 1000d) + 1);
                await GatheringPresence();
                command["playerId"] = Account["id"];
                command["revision"] = revision;
                command["connectionId"] = gatheringConnection;
                var response = await api.Request("town", command);
                // Adopted even when the claim fails, and set to null when the reply has no drops
                // object, which turns CanDropItems off.
                GroundDrops = response["groundDrops"] as JObject;
                claimed = (bool?)response["claimed"] == true;
                if (!claimed) { Status = "Someone already picked up that bag."; return; }
                State = response["state"] as JObject
                    ?? throw new System.InvalidOperationException("Missing saved bag contents.");
                revision = (int)response["revision"];
                ++Generation;
                Status = (string)command["command"] == "drop-item"
                    ? "Dropped for anyone in this town to collect."
                    : "Picked up and saved.";
                Quests = await api.Request("quests");
                Dashboard = await api.Request("account-dashboard");
            }, true);
            return claimed;
        }

        /// <summary>
        /// Returns null when Run skipped the call or the read failed; the error is shown through
        /// Status, and as a non-mutation it never blocks.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> HomeProjects()
        {
            JObject result = null;
            await Run(
                async () =>
                {
                    if (!Ready || !Online) throw new System.InvalidOperationException("Select a saved Keeper first.");
                    result = await api.Request("home-projects");
                },
                false);
            return result;
        }
        /// <summary>
        /// Town management is offered only in the non-public town model and only to signed-in
        /// non-guest accounts.
        /// </summary>
        public bool TownManagementAvailable => !PublicTowns && Account != null &&
            !((bool?)Account["isGuest"] ?? false);
        /// <summary>
        /// These getters compare JObject references: after a new sign-in the Account object
        /// differs, so earlier invitation data reads as null without having been cleared.
        /// </summary>
        public JObject TownManagement =>
            invitationAccount != Account ? null : invitationSnapshot;
        public string TownInviteCode =>
            invitationAccount != Account ? null : invitationCode;
        public string TownInviteRecipient =>
            invitationAccount != Account ? null : invitationRecipient;
        public string TownManagementStatus =>
            invitationAccount != Account ? null : invitationStatus;
        /// <summary>
        /// True only when the management snapshot's town is owned by the signed-in account id.
        /// </summary>
        public bool OwnsSharedTown => TownManagement?["town"] is JObject town &&
            (string)town["ownerId"] == (string)Account?["id"];

        /// <summary>
        /// A null command is a read-only refresh: it may run while Blocked because Run is called as
        /// recovery, while named commands are refused when Blocked. Only invite, revoke, create and
        /// join are accepted; create and join only while choosing a town, invite and revoke only
        /// for the owner. Failures never block because Run is non-mutating.
        /// </summary>
        public async System.Threading.Tasks.Task ManageTown(
            string command = null, string value = null)
        {
            if (!TownManagementAvailable || IsWorking || Blocked && command != null) return;
            if (command != null && command != "invite" && command != "revoke" &&
                command != "create" && command != "join") return;
            if ((command == "create" || command == "join") && !ChoosingTown) return;
            if ((command == "invite" || command == "revoke") && !OwnsSharedTown) return;
            // A different account owns none of the cached invitation data, so all of it is reset
            // before the request.
            if (invitationAccount != Account)
            { invitationAccount = Account; invitationSnapshot = null;
                invitationCode = null; invitationRecipient = null; invitationStatus = null; }
            // Never display or copy a prior code while a new command is settling.
            if (command == "invite" || command == "revoke")
            { invitationCode = null; invitationRecipient = null; }
            await Run(async () =>
            {
                var account = Account;
                invitationStatus = "Connecting…";
                try
                {
                    JObject payload = null;
                    if (command != null)
                    {
                        payload = new JObject
                        {
                            ["playerId"] = account["id"], ["command"] = command
                        };
                        // The value is sent under code for join, name for create and username for
                        // invite or revoke, trimmed, with null sent as an empty string.
                        payload[command == "join" ? "code" :
                            command == "create" ? "name" : "username"] = (value ?? "").Trim();
                    }
                    var response = await api.Request("town-management", payload);
                    // A sign-out or new sign-in during the request discards its reply.
                    if (Account != account) return;
                    // A reply lacking the town key or the members array is rejected, so an
                    // incomplete snapshot is never shown.
                    if (!response.ContainsKey("town") || !(response["members"] is JArray))
                        throw new System.InvalidOperationException(
                            "The server did not return town membership. Refresh to check it.");
                    invitationSnapshot = response;
                    invitationCode = (string)response["inviteCode"];
                    invitationRecipient = (string)response["recipient"];
                    invitationStatus = command == "invite"
                        ? "Invitation ready. Share the code privately with the named player."
                        : command == "revoke" ? "That player's pending invitation has been revoked."
                        : command == "create" ? "Town created. Choose it from the town list to play."
                        : command == "join" ? "Membership confirmed. Choose the invited town from the town list to play."
                        : "Town membership refreshed.";
                    if (command == "create" || command == "join")
                    {
                        // A failed dashboard refresh does not undo the completed command; it only
                        // adds a hint to the status.
                        try { Dashboard = await api.Request("account-dashboard"); }
                        catch { invitationStatus += " Refresh the town list to update your choices."; }
                    }
                    Status = invitationStatus;
                }
                catch (System.Exception error)
                {
                    invitationStatus = error.Message;
                    // After a failed command the outcome is uncertain, so the message asks for a
                    // refresh; rethrowing lets Run show it as Status and raise Changed.
                    if (command != null) invitationStatus = error.Message +
                        " Refresh membership before trying again. A lost response may still have completed; reissuing an invite replaces its previous code.";
                    throw;
                }
            }, false, command == null);
        }

        /// <summary>
        /// Each frame: advance any pending recovery, poll quest publication at a 2-second cadence
        /// when idle and unblocked, then check testing grants; the async calls are started and not
        /// awaited.
        /// </summary>
        void Update()
        {
            TickRecovery();
            // Never delay the very first inbox check after selecting a Keeper;
            // later refreshes deliberately use a two-second cadence.
            if (Ready && Online && !Busy && !foregroundQueued &&
                !Blocked && api != null && Time.unscaledTime >= nextQuestPublicationCheck)
            {
                nextQuestPublicationCheck = Time.unscaledTime + 2f;
                RefreshQuestPublication();
            }
            TickTestingGrants();
        }

        /// <summary>
        /// Reads a small revision first and fetches the full quest catalog only when that revision
        /// differs from the cached one. As a background, recovery-flagged read it never blocks, and
        /// Changed is raised only when Quests actually changed or an error occurred.
        /// </summary>
        internal async System.Threading.Tasks.Task RefreshQuestPublication()
        {
            var changed = false;
            try
            {
                await Run(
                    async () =>
                    {
                        var connection = api;
                        var slot = SelectedSlot;
                        JObject local;
                        try { local = await connection.Request("quests-publication"); }
                        catch (WorkshopApiException error) when (
                            error.Status == 404 || error.Status == 405)
                        {
                            // Retry occasionally in case the API is deployed
                            // later in this session.
                            nextQuestPublicationCheck = Time.unscaledTime + 60f;
                            // The 60-second backoff survives the finally block below, which only
                            // raises the next check time.
                            return;
                        }
                        // Scene changes can rebind this session while awaiting
                        // the network. Never write identity from an old Keeper.
                        if (api != connection || SelectedSlot != slot || !Ready) return;
                        var publication = (string)local["publicationRevision"];
                        if (publication == null)
                        {
                            // A reply without a revision cannot be compared, so polling slows to
                            // once a minute.
                            nextQuestPublicationCheck = Time.unscaledTime + 60f;
                            return;
                        }
                        if (publication == (string)Quests?["publicationRevision"]) return;
                        // The small public fact changed, so spend the larger
                        // read exactly once and replace atomically.
                        var catalog = await connection.Request("quests");
                        if (api != connection || SelectedSlot != slot || !Ready ||
                            !(catalog["chains"] is JArray)) return;
                        // A catalog equal to the cached one is dropped, so no redraw follows.
                        if (!JToken.DeepEquals(Quests, catalog)) { Quests = catalog; changed = true; }
                    },
                    false, false, true, () => changed);
            }
            finally
            {
                // Do not retry every frame after a failed read or rebinding
                // during an in-flight request.
                nextQuestPublicationCheck = Mathf.Max(
                    nextQuestPublicationCheck, Time.unscaledTime + 2f);
            }
        }

        /// <summary>
        /// While Blocked it saves nothing; a foreground call still raises Changed so the screen
        /// shows the blocked status. A foreground call polls every 50 ms for up to 30 seconds for
        /// other work to finish, then tries anyway, and Run skips it if the gate is still taken.
        /// Both kinds run as mutations, so a failed background save also blocks.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SaveLocationCheckpoint(bool background = false)
        {
            if (Blocked) { if (!background) Changed?.Invoke(); return false; }
            if (!Ready || !Online || player == null) return false;
            var account = Account; var slot = SelectedSlot; var town = SelectedTownId;
            if (!background)
            {
                var deadline = System.DateTime.UtcNow.AddSeconds(30);
                while (IsWorking && System.DateTime.UtcNow < deadline)
                    await System.Threading.Tasks.Task.Delay(50);
            }
            var saved = false;
            await Run(async () =>
            {
                // The binding captured before waiting must still be current; otherwise the
                // position would be saved to a different Keeper or town.
                if (!Ready || !Online || Blocked || Account != account ||
                    SelectedSlot != slot || SelectedTownId != town) return;
                await SaveCurrentPosition();
                saved = true;
                if (!background) Status = "Location saved.";
            }, true, background: background, notifyChanged: () => !background);
            return saved;
        }

        /// <summary>
        /// Converts the saved server pose back into Unity units and compares each axis with a 0.1
        /// tolerance; a missing pose or missing field means a checkpoint is needed. Example: saved
        /// x = -62 and Unity x = 2 give -62/31 + 2 = 0, so that axis matches.
        /// </summary>
        public bool LocationNeedsCheckpoint()
        {
            if (!Ready || !Online || player == null) return false;
            var pose = State?["player"]; if (pose == null) return true;
            var position = PersistentPlayerPosition;
            return Mathf.Abs((float?)pose["x"] / 31f + position.x ?? float.MaxValue) > .1f ||
                Mathf.Abs((float?)pose["y"] / 31f - position.z ?? float.MaxValue) > .1f ||
                Mathf.Abs((float?)pose["unityHeight"] - position.y ?? float.MaxValue) > .1f;
        }

        public JObject NpcWorld { get; private set; }
        public JObject DungeonBosses { get; private set; }
        public JObject SharedNpcRoutes { get; private set; }

        /// <summary>
        /// A foreground mutation, run without the recovery flag so it is refused while Blocked.
        /// Outside the cave the position is saved first; dungeon and connection fields are sent
        /// only while InDungeon. It returns null when Run skipped the call or the command failed.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> NpcCombatCommand(string id,
            string command, string lootToken = null, bool knifeAbility = false)
        {
            JObject response = null;
            await Run(async () =>
            {
                if (!Ready || !Online) throw new System.InvalidOperationException("Select a saved Keeper first.");
                if (!InDungeon) await SaveCurrentPosition();
                var result = await api.Request("npc-combat", new JObject
                {
                    ["id"] = id, ["command"] = command,
                    ["playerId"] = Account["id"], ["revision"] = revision,
                    ["questRevision"] = (string)Quests?["publicationRevision"],
                    ["lootToken"] = lootToken,
                    ["travellingPet"] = Veldador.Game.TravellingCompanion.CombatPet,
                    ["knifeAbility"] = knifeAbility,
                    ["dungeon"] = InDungeon ? CaveSceneId : null,
                    ["connectionId"] = InDungeon ? gatheringConnection : null
                });
                AdoptNpcCombatResponse(id, result);
                response = result;
            }, true, false, false);
            return response;
        }

        /// <summary>
        /// Adopts state, revision and optional quests, then patches the combat clock for this NPC
        /// in a deep clone of the active world (bosses in the cave, NpcWorld outside) and swaps the
        /// reference, so holders of the old object keep a consistent snapshot.
        /// </summary>
        void AdoptNpcCombatResponse(string id, JObject response)
        {
            State = response["state"] as JObject
                ?? throw new System.InvalidOperationException(
                    "Missing NPC combat state.");
            revision = (int)response["revision"];
            ++Generation;
            if ((string)(response["feedback"] as JObject)?["loot"] is string loot)
                Status = "Loot collected: " + loot + ". Find it in your equipment bag.";
            if (response["quests"] is JObject quests) Quests = quests;
            var world = InDungeon ? DungeonBosses : NpcWorld;
            if (world != null)
            {
                var patched = (JObject)world.DeepClone();
                var clocks = patched["clocks"] as JObject;
                if (clocks == null) patched["clocks"] = clocks = new JObject();
                var clock = clocks[id] as JObject;
                if (clock == null) clocks[id] = clock = new JObject();
                // A lease is copied only if it expires after the reply's server time. Example:
                // expires 1500 with now 1000 keeps it; expires 900 removes the clock's combat
                // entry.
                if (response["combat"] is JObject lease &&
                    (double)lease["expires"] > (double)response["now"])
                    clock["combat"] = lease.DeepClone();
                else clock.Remove("combat");
                patched["now"] = response["now"].DeepClone();
                if (InDungeon) DungeonBosses = patched;
                else NpcWorld = patched;
            }
        }

        /// <summary>
        /// A conversation runs as a foreground mutation that saves position and rereads quests; any
        /// other call is a background, non-mutating read. With an id, a route command is sent
        /// before placements are reread; the checkpoint is cloned so the caller's object is not
        /// attached to the request.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefreshNpcs(string id = null,
            string command = null, bool conversation = false, string reason = "conversation",
            JObject checkpoint = null)
        {
            var loaded = false;
            await Run(async () =>
            {
                if (!Ready || !Online) throw new System.InvalidOperationException("Select a saved Keeper first.");
                if (conversation || (command == "hold" && reason == "obstacle"))
                    await SaveCurrentPosition();
                if (id != null)
                {
                    var routeRequest = new JObject
                    {
                        ["id"] = id, ["command"] = command, ["reason"] = reason
                    };
                    if (checkpoint != null)
                        routeRequest["checkpoint"] = checkpoint.DeepClone();
                    await api.Request("npc-routes", routeRequest);
                }
                var response = await api.Request("unity-npcs");
                // Placements are adopted only with an npcs array and a server time.
                if (!(response["npcs"] is JArray) || response["now"] == null)
                    throw new System.InvalidOperationException("The server did not return Unity NPC placements. Upload the NPC runtime API update.");
                NpcWorld = response;
                if (conversation) Quests = await api.Request("quests");
                loaded = true;
                if (conversation) Status = "Conversation ready.";
            }, conversation, recovery: false, background: !conversation);
            return loaded;
        }

        /// <summary>
        /// Must run inside Run with a loaded State and connection. It edits a deep clone: scene
        /// forced to outside, pose in server coordinates plus yaw, then saves at the current
        /// revision. State and revision are replaced only after the server accepts, and Generation
        /// is not incremented.
        /// </summary>
        async System.Threading.Tasks.Task SaveCurrentPosition(UnityEngine.Vector3? overridePosition = null)
        {
            // A pending administrator correction is never persisted with a
            // stale client position that this same operation would undo.
            var game = Veldador.Game.GameFlow.Current;
            // Applies only when the current game flow belongs to this session; a pending
            // administrator relocation that cannot be prepared aborts the save instead of
            // persisting the old position.
            if (game != null && game.session == this && !game.PrepareAdminUnstickForSave())
                throw new System.InvalidOperationException(
                    "Administrator relocation is still being applied. The old position was not saved.");
            var snapshot = (JObject)State.DeepClone();
            // Always outside, even in the cave, matching PersistentPlayerPosition's use of the
            // return point.
            snapshot["scene"] = "outside";
            var pose = snapshot["player"] as JObject ?? new JObject();
            if (!(snapshot["player"] is JObject)) snapshot["player"] = pose;
            var position = overridePosition ?? PersistentPlayerPosition;
            pose["x"] = -position.x * 31f;
            pose["y"] = position.z * 31f;
            pose["unityHeight"] = position.y;
            pose["unityYaw"] = KeeperPresencePose.Yaw(player);
            var response = await api.Request("save", new JObject
            {
                ["playerId"] = Account["id"], ["revision"] = revision,
                ["schemaVersion"] = 1, ["state"] = snapshot
            });
            revision = (int)response["revision"];
            State = snapshot;
        }

        /// <summary>
        /// The binding and the caller's allowed check are tested before the work, again after the
        /// optional save, and the binding once more after the request, so a scene change or
        /// destroyed component drops the reply. The value is sent as both bell id and channel id.
        /// It returns null whenever the command was skipped or failed.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> ParishCommand(
            string command, string value, System.Func<bool> allowed)
        {
            JObject response = null;
            var account = Account; var slot = SelectedSlot;
            var town = SelectedTownId; var connection = gatheringConnection;
            await Run(async () =>
            {
                // A destroyed Unity component evaluates false here, so work started by a removed
                // session stops.
                if (!(this && Online && Ready && Account == account &&
                    SelectedSlot == slot && SelectedTownId == town &&
                    gatheringConnection == connection) || InDungeon || !allowed()) return;
                // Only binding and beginning a parish save the position first.
                if (command == "parish-bind" || command == "parish-begin")
                    await SaveCurrentPosition();
                if (!(this && Online && Ready && Account == account &&
                    SelectedSlot == slot && SelectedTownId == town &&
                    gatheringConnection == connection) || !allowed()) return;
                var result = await api.Request("workshop-command", new JObject
                {
                    ["playerId"] = Account["id"], ["revision"] = revision,
                    ["command"] = command, ["connectionId"] = gatheringConnection,
                    ["bellId"] = value, ["channelId"] = value
                });
                if (!(this && Online && Ready && Account == account &&
                    SelectedSlot == slot && SelectedTownId == town &&
                    gatheringConnection == connection)) return;
                State = result["state"] as JObject
                    ?? throw new System.InvalidOperationException("Missing parish save.");
                revision = (int)result["revision"];
                ++Generation;
                response = result;
                Status = command == "parish-bind" ? "Primary parish saved."
                    : command == "parish-return" ? "Parish return saved." : "Parish Crystal ready.";
            }, true, background: false);
            return response;
        }

        /// <summary>
        /// Without a destination the bell is rung; with one the Keeper travels. After each await
        /// the binding and the caller's stillHere check are re-tested. On travel the returned pose
        /// is converted back to Unity units. Example: x = -62, y = 93, unityHeight 0.5 place the
        /// Keeper at (2, 0.5, 3).
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> UseBell(
            string id, string destination, System.Func<bool> stillHere)
        {
            JObject response = null;
            await Run(async () =>
            {
                if (!Online || !Ready || InDungeon || !stillHere()) return;
                var owner = Account; var slot = SelectedSlot;
                var town = SelectedTownId; var connection = gatheringConnection;
                await SaveCurrentPosition();
                if (!(this && player && Online && Ready && Account == owner &&
                    SelectedSlot == slot && SelectedTownId == town &&
                    gatheringConnection == connection) || !stillHere()) return;
                var result = await api.Request("workshop-command", new JObject
                {
                    ["playerId"] = Account["id"], ["revision"] = revision,
                    ["command"] = destination == null ? "bell-ring" : "bell-travel",
                    ["bellId"] = id, ["connectionId"] = gatheringConnection,
                    ["destination"] = destination
                });
                if (!(this && player && Online && Ready && Account == owner &&
                    SelectedSlot == slot && SelectedTownId == town &&
                    gatheringConnection == connection)) return;
                // The reply must carry both the moved save and the roads list before anything is
                // adopted.
                if (!(result["state"] is JObject moved) || !(result["roads"] is JArray))
                    throw new System.InvalidOperationException(
                        "The server did not return the Bell Roads save.");
                State = moved;
                revision = (int)result["revision"];
                ++Generation;
                if (destination != null)
                {
                    var pose = moved["player"];
                    var desktop = player.GetComponent<Veldador.Prototype.DesktopPlayer>();
                    var arrival = new UnityEngine.Vector3(
                        -(float)pose["x"] / 31f,
                        (float)pose["unityHeight"],
                        (float)pose["y"] / 31f);
                    // Gathering the mist is awaited, so the binding is checked again before the
                    // Keeper is moved.
                    var vampireMist = await Veldador.Game.NpcVampireMist.GatherAt(player);
                    try
                    {
                        if (!(this && player && Online && Ready && Account == owner &&
                            SelectedSlot == slot && SelectedTownId == town &&
                            gatheringConnection == connection)) return;
                        desktop.PlaceAt(arrival);
                        if (vampireMist) vampireMist.DisperseAt(arrival);
                        // Cleared after being handed to DisperseAt, so the finally block destroys
                        // the mist only when the move did not happen or threw.
                        vampireMist = null;
                    }
                    finally
                    {
                        if (vampireMist) Destroy(vampireMist.gameObject);
                    }
                }
                response = result;
                Status = "Bell Roads saved.";
            }, true, background: false);
            return response;
        }

        /// <summary>
        /// Reads chat when text is null and otherwise sends it with the caller's request id. It
        /// runs as a background read, captures any error itself and rethrows it after Run, so the
        /// caller sees the failure while Status, Blocked and recovery are untouched. The reply is
        /// dropped if the binding changed, and null is returned when skipped.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> ChatRequest(
            string text = null, string requestId = null)
        {
            var account = Account; var api = this.api;
            var town = SelectedTownId; var slot = SelectedSlot;
            JObject response = null; System.Exception failure = null;
            await Run(async () =>
            {
                if (!Ready || !Online || Account != account || this.api != api ||
                    town != SelectedTownId || slot != SelectedSlot) return;
                var previousStatus = Status;
                try
                {
                var request = new JObject
                {
                    ["playerId"] = Account["id"],
                    ["command"] = text == null ? "chat-read" : "chat-send"
                };
                if (text != null) { request["text"] = text; request["requestId"] = requestId; }
                var chat = await api.Request("town", request);
                if (Account != account || this.api != api || town != SelectedTownId ||
                    slot != SelectedSlot) return;
                // For the player's own town the returned town id only has to exist; for other
                // towns it must equal the selected id.
                if (!(chat["messages"] is JArray) || chat["townId"] == null ||
                    (town != "own" && (string)chat["townId"] != town))
                    throw new System.InvalidOperationException(
                        "Chat returned a different town. Reconnect before chatting.");
                response = chat;
                }
                catch (System.Exception error) { failure = error; }
                finally { Status = previousStatus; }
            }, false, false, true);
            if (failure != null) throw failure;
            return response;
        }

        public JObject Wildlife { get; private set; }
        public JObject SharedWildlife { get; private set; }
        /// <summary>
        /// Publicly settable; presence sends a deep copy of it outside the cave and an empty list
        /// inside.
        /// </summary>
        public JArray WildlifePresence { get; set; } = new JArray();
        public JArray WildlifePeers { get; private set; } = new JArray();

        // Server-confirmed attacker or defender. Payload is the attack patch.
        public event System.Action<JObject> WildlifeAttackResolved;
        void ResetWildlife()
        {
            Wildlife = null; SharedWildlife = null;
            WildlifePresence = new JArray(); WildlifePeers = new JArray();
        }

        /// <summary>
        /// Requires a wildlife environment at combat version 1. A respawn skips the position save;
        /// the caller's object is cloned before the protocol, connection, player and revision
        /// fields are added. A recover command runs in the background; every command is a mutation,
        /// so failures block.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> WildlifeCommand(JObject data)
        {
            var success = false;
            var previous = Status;
            await Run(async () =>
            {
                if (!Ready || !Online || (int?)Wildlife?["combatVersion"] != 1)
                    return;
                if ((string)data["command"] != "respawn")
                    await SaveCurrentPosition();
                var request = (JObject)data.DeepClone();
                request["travellingPet"] = Veldador.Game.TravellingCompanion.CombatPet;
                request["wildlifeProtocol"] = 1;
                request["connectionId"] = gatheringConnection;
                request["playerId"] = Account["id"];
                request["revision"] = revision;
                var response = await api.Request("wildlife-command", request);
                State = response["state"] as JObject
                    ?? throw new System.InvalidOperationException("Missing combat state.");
                revision = (int)response["revision"];
                ++Generation;
                if (response["townWildlife"] is JObject wildlife)
                    SharedWildlife = wildlife;
                if (response["quests"] is JObject quests)
                    Quests = quests;
                success = true;
                Status = previous;
                // Raised after state, revision and status are settled, so handlers read the
                // adopted state.
                if (response["combatFeedback"] is JObject feedback)
                    WildlifeAttackResolved?.Invoke(feedback);
            }, true, background: (string)data["command"] == "recover");
            return success;
        }

        /// <summary>
        /// Runs outside Run and only in shared mode; failures are logged and do not change Status
        /// or block.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshWildlifePresence()
        {
            if (!Ready || !Online || Blocked || (string)Gathering?["mode"] != "shared")
                return;
            try { await GatheringPresence(); }
            catch (System.Exception error)
            { UnityEngine.Debug.LogWarning("Town presence refresh failed: " + error.Message); }
        }

        /// <summary>
        /// A background read of the wildlife zones, accepted only at version 1 with a zones array
        /// and a server time; as a non-mutation its failures never block.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RefreshWildlife()
        {
            var success = false;
            var previous = Status;
            await Run(async () =>
            {
                if (!Ready || !Online) return;
                var zones = await api.Request("unity-wildlife");
                if ((int?)zones["version"] != 1 || !(zones["zones"] is JArray) ||
                    zones["serverNow"] == null)
                    throw new System.InvalidOperationException("Upload the Unity wildlife API update first.");
                Wildlife = zones; success = true; Status = previous;
            }, false, false, true);
            return success;
        }

        /// <summary>
        /// Needs Wildlife loaded first; it saves position, then asks the server to spawn and adopts
        /// the returned state and optional town wildlife.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SpawnWildlife()
        {
            var success = false;
            var previous = Status;
            await Run(async () =>
            {
                if (!Ready || !Online || Wildlife == null) return;
                await SaveCurrentPosition();
                var response = await api.Request("wildlife-command", new JObject
                {
                    ["wildlifeProtocol"] = 1,
                    ["connectionId"] = gatheringConnection,
                    ["command"] = "spawn", ["playerId"] = Account["id"],
                    ["revision"] = revision
                });
                State = response["state"] as JObject
                    ?? throw new System.InvalidOperationException("Missing wildlife state.");
                revision = (int)response["revision"];
                ++Generation;
                if (response["townWildlife"] is JObject wildlife)
                    SharedWildlife = wildlife;
                success = true;
                Status = previous;
            }, true, false, true);
            return success;
        }

        /// <summary>
        /// Like any Run without the recovery flag, it does nothing while Blocked. A new connection
        /// replaces the old, the first session read supplies the CSRF token, and the login reply
        /// replaces it. The dashboard comes from a valid startup bundle, or from a separate request
        /// when the bundle is absent.
        /// </summary>
        public async System.Threading.Tasks.Task Login(string username, string password)
        {
            await Run(async () =>
            {
                api?.Dispose();
                api = ApiFactory(endpoint);
                ClearTown();
                Account = null; Dashboard = null;
                var csrf = await api.Request("session");
                api.Csrf = (string)csrf["csrf"];
                var login = await api.Request("login", new JObject
                {
                    ["username"] = username, ["password"] = password,
                    ["includeStartup"] = true
                });
                api.Csrf = (string)login["csrf"];
                Dashboard = StartupBundle(login)?["dashboard"] as JObject
                    ?? await api.Request("account-dashboard");
                // Account is set last, so ChoosingTown turns true only after the whole sign-in
                // succeeded.
                Account = login["player"] as JObject;
                Status = "Choose the town where you want to play.";
            }, false);
        }

        /// <summary>
        /// Clears every town and Keeper binding, including the connection's Keeper slot and token,
        /// so later requests carry no stale Keeper, and increments Generation so in-flight replies
        /// compared against it are discarded.
        /// </summary>
        void ClearTown()
        {
            PublicTownAdmitted = false;
            SelectedTownId = null; Ready = false; State = null; SelectedSlot = null;
            Characters = new JArray();
            Quests = new JObject(); Recipes = new JObject(); NpcWorld = null;
            ResetGathering();
            ++Generation;
            if (api != null) { api.Slot = null; api.Token = null; }
        }

        // Reopen only the town browser.
        public void OpenTownChooser()
        {
            // Deferred until background work finishes and dropped if other work started meanwhile;
            // the returned task is not awaited.
            AfterBackground(() =>
            {
                if (Account == null) return;
                ClearTown();
                Status = "Choose your town.";
                Changed?.Invoke();
            });
        }

        // Refresh a live population count without abandoning the browser.
        public async System.Threading.Tasks.Task RefreshTowns()
        {
            // Flagged as recovery, so the town list can be refreshed while Blocked, and
            // non-mutating, so a failure leaves Blocked as it was.
            if (!ChoosingTown) return;
            await Run(async () =>
            {
                Dashboard = await api.Request("account-dashboard");
                Status = Towns.Count == 0
                    ? "No towns returned. Refresh or sign in again."
                    : "Choose your town.";
            }, false, true);
        }

        /// <summary>
        /// The id must appear in the current town list. The request mode is public in the public
        /// model, otherwise own or invited, and only the own-town request omits townId. On
        /// confirmation the choice is remembered in PlayerPrefs and the highest-level existing
        /// Keeper is loaded after Run releases the gate; with no Keeper the dashboard is refreshed
        /// instead.
        /// </summary>
        public async System.Threading.Tasks.Task SelectTown(string id)
        {
            if (IsWorking || Account == null || !ChoosingTown) return;
            if (Towns.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == id) == null)
            {
                Status = "Refresh the list and choose an available town.";
                return;
            }
            string firstKeeper = null;
            await Run(async () =>
            {
                ClearTown();
                var request = new JObject { ["playerId"] = Account["id"],
                    ["mode"] = PublicTowns ? "public" : id == "own" ? "own" : "invited" };
                if (PublicTowns || id != "own") request["townId"] = id;
                var result = await api.Request("town-select", request);
                // The server must echo the same town and return a characters array; otherwise the
                // selection fails and, as a mutation, blocks.
                if ((string)result["playTown"]?["id"] != id ||
                    !(result["characters"] is JArray))
                    throw new System.InvalidOperationException(
                        "The server did not confirm the selected town. Refresh and choose again.");
                api.Csrf = (string)result["csrf"];
                Characters = (JArray)result["characters"];
                SelectedTownId = id; Blocked = false;
                UnityEngine.PlayerPrefs.SetString(TownPreferenceKey, id);
                UnityEngine.PlayerPrefs.Save();
                firstKeeper = (string)SelectionKeepers.FirstOrDefault()?["slot"];
                if (string.IsNullOrEmpty(firstKeeper))
                    Dashboard = await api.Request("account-dashboard");
                Status = "Choose or create a Keeper in " + SelectedTownName + ".";
            }, true, true);
            // Select runs its own Run, so it is started only after this Run released the gate.
            if (SelectedTownId != null && !string.IsNullOrEmpty(firstKeeper))
                await Select(firstKeeper, refreshDashboard: true);
        }

        /// <summary>
        /// Outside the public model the town is the text after '@' in the character slot, or own
        /// without one. Example: "2@town7" gives town7; "2" gives own. It throws when that town, or
        /// a returned playTown id, differs from SelectedTownId.
        /// </summary>
        void ValidateKeeperTown(JObject result)
        {
            var active = (string)result["characterSlot"];
            var activeTown = PublicTowns ? (string)result["playTown"]?["id"] :
                (active != null && active.Contains("@") ? active.Substring(active.IndexOf('@') + 1) : "own");
            if (SelectedTownId == null || activeTown != SelectedTownId ||
                (result["playTown"] != null && (string)result["playTown"]?["id"] != SelectedTownId))
                throw new System.InvalidOperationException("The active town changed. Choose your town and Keeper again.");
        }

        /// <summary>
        /// Clears Keeper data before the request, then Adopt validates and binds the reply and
        /// KeeperStartup sets the catalogs and Ready.
        /// </summary>
        public async System.Threading.Tasks.Task Select(string slot, bool refreshDashboard = false)
        {
            if (SelectedTownId == null) return;
            await Run(async () =>
            {
                Ready = false; State = null; NpcWorld = null; ResetGathering(); ResetWildlife(); SelectedSlot = slot;
                var result = await api.Request("character-select", new JObject { ["playerId"] = Account["id"], ["slot"] = slot, ["includeStartup"] = true });
                Adopt(result);
                await KeeperStartup(result, refreshDashboard);
                Status = "Keeper loaded. Workshop actions save to this Keeper.";
            }, true);
        }

        /// <summary>
        /// Returns false when Run skipped the call or creation failed. A 404 whose message matches
        /// the unknown-action text is rethrown as 422, which Run treats as a validation result that
        /// does not block.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CreateKeeper(string character, string look, string name,
            string hat = "none", JObject outfitColors = null, string skirtStyle = null)
        {
            if (SelectedTownId == null) return false;
            var created = false;
            await Run(async () =>
            {
                JObject result;
                try
                {
                    result = await api.Request("character-create", new JObject
                    {
                        ["playerId"] = Account["id"], ["character"] = character,
                        ["characterLook"] = look, ["characterHat"] = hat,
                        ["characterName"] = name,
                        ["outfitColors"] = outfitColors ?? new JObject(),
                        ["skirtStyle"] = skirtStyle ?? "high-low"
                    });
                }
                catch (WorkshopApiException error) when (
                    error.Status == 404 && error.Message == "Unknown action.")
                {
                    throw new WorkshopApiException(422,
                        "Character creation needs the latest Veldador server update. No character was created. Please update the website API first.");
                }
                Ready = false;
                Adopt(result);
                Dashboard = await api.Request("account-dashboard");
                await Catalogs();
                Status = "Keeper created. Select Enter Veldador when you are ready.";
                created = true;
            }, true);
            return created;
        }

        /// <summary>
        /// Only the listed fields are accepted, and weapon only with knife or tactical. An unknown
        /// knife is thrown as 422 and does not block, while an unsupported field is an
        /// InvalidOperationException and does. After saving, the session is reread and adopted,
        /// which supplies the new revision and resets gathering and wildlife.
        /// </summary>
        public async System.Threading.Tasks.Task SaveKeeperPreference(string field, JToken value)
        {
            await Run(async () =>
            {
                if (!Ready || !Online) throw new System.InvalidOperationException("Select a saved Keeper first.");
                if (field != "characterName" && field != "activeCompanion" && field != "dog" &&
                    field != "cat" && field != "bat" && field != "weapon")
                    throw new System.InvalidOperationException(
                        "Unsupported Keeper preference.");
                if (field == "weapon" && (string)value != "knife" &&
                    (string)value != "tactical")
                    throw new WorkshopApiException(422, "Unknown knife.");
                var state = (JObject)State.DeepClone();
                // For bat only the name changes inside the existing bat object; the remaining bat
                // fields are kept.
                if (field == "bat")
                {
                    // Keep the other Bat choices intact.
                    var bat = state["bat"] as JObject ?? new JObject();
                    bat["name"] = value.DeepClone();
                    state["bat"] = bat;
                }
                else state[field] = value.DeepClone();
                await api.Request("save", new JObject { ["playerId"] = Account["id"], ["revision"] = revision, ["schemaVersion"] = 1, ["state"] = state });
                var result = await api.Request("session");
                Adopt(result);
                Dashboard = await api.Request("account-dashboard");
                Status = "Keeper updated.";
            }, true);
        }

        /// <summary>
        /// With no startup bundle the dashboard (when asked) and catalogs are fetched separately.
        /// With one, quests must carry chains and recipes a recipes array before Dashboard, Quests,
        /// Recipes and Ready are set together.
        /// </summary>
        async System.Threading.Tasks.Task KeeperStartup(
            JObject response, bool refreshDashboard)
        {
            var startup = StartupBundle(response);
            if (startup == null)
            {
                if (refreshDashboard) Dashboard = await api.Request("account-dashboard");
                await Catalogs(); return;
            }
            var quests = startup["quests"] as JObject;
            var recipes = startup["recipes"] as JObject;
            if (!(quests?["chains"] is JArray) || !(recipes?["recipes"] is JArray))
                throw new System.InvalidOperationException(
                    "The server returned incomplete Keeper catalogs. Please retry loading.");
            Dashboard = (JObject)startup["dashboard"];
            Quests = quests; Recipes = recipes; Ready = true;
        }
        /// <summary>
        /// Ready is set only after both catalogs arrived; a failure in either leaves it false.
        /// </summary>
        async System.Threading.Tasks.Task Catalogs()
        {
            Quests = await api.Request("quests");
            Recipes = await api.Request("recipes");
            Ready = true;
        }

        /// <summary>
        /// Validation failure clears Ready and State before rethrowing. The connection takes CSRF,
        /// slot and token from the reply. Outside the public model SelectedSlot is the slot before
        /// '@'; example: "2@town7" gives "2". A reply without a player pose, a nonzero revision or
        /// a token is rejected and State cleared.
        /// </summary>
        void Adopt(JObject response)
        {
            try { ValidateKeeperTown(response); }
            catch { Ready = false; State = null; throw; }
            NpcWorld = null;
            ResetGathering();
            ResetWildlife();
            this.Characters = response["characters"] as JArray ?? this.Characters;
            api.Csrf = (string)response["csrf"];
            api.Slot = (string)response["characterSlot"];
            SelectedSlot = PublicTowns ? api.Slot : api.Slot?.Split('@')[0];
            api.Token = (string)response["characterToken"];
            var save = response["save"] as JObject;
            State = save?["state"] as JObject;
            revision = (int?)save?["revision"] ?? 0;
            if (!(State?["player"] is JObject) || revision == 0 || api.Token == null)
            {
                State = null; throw new System.InvalidOperationException("This Keeper has no existing save. Start the character in the browser first.");
            }
            ++Generation;
        }

        /// <summary>
        /// Flagged as recovery so it runs while Blocked, and clears the block only after the save
        /// and catalogs were reread.
        /// </summary>
        public async System.Threading.Tasks.Task Reload()
        {
            if (SelectedTownId == null) return;
            await Run(async () =>
            {
                Ready = false;
                Adopt(await api.Request("session"));
                await Catalogs();
                Blocked = false;
                Status = "Reloaded the server save. Reopen your activity to continue.";
            }, false, true);
        }

        /// <summary>
        /// A generic mutation: it saves position first so the revision is current, clones the
        /// caller's command, adds player and revision, then adopts the state and any garden, quest
        /// or recipe data in the reply. It returns null when skipped or failed. QuestAccepted fires
        /// for accept or restart unless the reply says claimed is false; a missing claimed counts
        /// as accepted.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> Command(JObject command,
            string action = "workshop-command")
        {
            JObject response = null;
            await Run(async () =>
            {
                if (!Online) throw new System.InvalidOperationException("Select a saved Keeper first.");
                await SaveCurrentPosition();
                var request = (JObject)command.DeepClone();
                request["playerId"] = Account["id"];
                request["revision"] = revision;
                var result = await api.Request(action, request);
                SetProvisionClock(result);
                State = result["state"] as JObject ?? throw new System.InvalidOperationException("Missing authoritative state.");
                revision = (int)result["revision"];
                if (result["chains"] is JArray) Quests = result;
                if (result["recipeCatalog"] is JObject updated) Recipes = updated;
                ++Generation;
                Status = "Progress saved.";
                Dashboard = await api.Request("account-dashboard");
                response = result;
                if (action == "quest-command" && (bool?)result["claimed"] != false &&
                    ((string)command["command"] == "accept" || (string)command["command"] == "restart") &&
                    !string.IsNullOrEmpty((string)command["chainId"]))
                    QuestAccepted?.Invoke((string)command["chainId"]);
            }, true);
            return response;
        }

        // Waits for in-flight background work before running a foreground
        // action, so it never overlaps a background exchange.
        public async System.Threading.Tasks.Task AfterBackground(System.Action action)
        {
            // After the wait the action runs only if no other work took the gate; otherwise it is
            // dropped without notice.
            await WaitForBackground();
            if (!Busy && !foregroundQueued) action();
        }
        /// <summary>
        /// Waits only when a background exchange is running and no one else is queued. While
        /// foregroundQueued is set, ticks pause and other Run calls return at once, and a second
        /// caller here does not wait, so its Run is skipped.
        /// </summary>
        async System.Threading.Tasks.Task WaitForBackground()
        {
            if (Busy && backgroundCompletion != null && !foregroundQueued)
            {
                foregroundQueued = true;
                try { await backgroundCompletion.Task; }
                finally { foregroundQueued = false; }
            }
        }

        /// <summary>
        /// The single gate for server exchanges. Calls arriving while it is taken are dropped, not
        /// queued. A mutation failing with anything but 400 or 422 blocks the session, logs the
        /// failure and may queue recovery; recovery-flagged calls still run while blocked. The
        /// operation name is filled in by the compiler for the warning log.
        /// </summary>
        async System.Threading.Tasks.Task Run(System.Func<System.Threading.Tasks.Task> work, bool mutation,
            bool recovery = false, bool background = false,
            System.Func<bool> notifyChanged = null, [System.Runtime.CompilerServices.CallerMemberName] string operation = null)
        {
            if (!background) await WaitForBackground();
            if (Busy || foregroundQueued || (Blocked && !recovery)) return;
            var disconnected = false; Busy = true;
            // Only background work gets a completion source, which WaitForBackground awaits;
            // foreground work shows the connecting status instead.
            if (background) backgroundCompletion = new System.Threading.Tasks.TaskCompletionSource<bool>();
            else Status = "Connecting…";
            try
            {
                await work();
            }
            catch (System.Exception error)
            {
                disconnected = true;
                // A deterministic validation result did not mutate the save.
                // Keep it blocked only for lost responses, stale candidates
                // and unknown server failures.
                var invalid = error is WorkshopApiException bad &&
                    (bad.Status == 400 || bad.Status == 422);
                if (mutation && !invalid) Blocked = true;
                // Example: while choosing a town the advice is to refresh the town list; with a
                // Keeper loaded it is to reload the save, since the interrupted action may have
                // completed.
                Status = error.Message + (Blocked ? (ChoosingTown
                    ? " Refresh the town list and choose again."
                    : " Reload the server save before continuing; the last action may have completed.") : "");
                if (mutation && !invalid)
                {
                    UnityEngine.Debug.LogWarning("Veldador session paused: operation=" +
                        operation + "; action=" + (error.Data["VeldadorAction"] ?? "local") + "; " +
                        error.GetType().Name + (error is WorkshopApiException api ? " HTTP " + api.Status : "") +
                        "; " + error.Message + "\n" + error.StackTrace);
                    QueueRecovery(error);
                }
            }
            finally
            {
                Busy = false;
                var completion = backgroundCompletion;
                backgroundCompletion = null;
                // Completing the background task lets a queued foreground caller continue after
                // the gate was released.
                completion?.TrySetResult(true);
                if (disconnected || notifyChanged == null || notifyChanged() ||
                    NotifyUnchangedRefreshes)
                    // A steady refresh should not repeatedly redraw the
                    // presentation. Recovery/disconnect still updates.
                    Changed?.Invoke();
            }
        }

        /// <summary>
        /// Deferred until background work finishes; the task is not awaited, and the disconnect is
        /// dropped if other work took the gate meanwhile.
        /// </summary>
        public void Disconnect()
        {
            AfterBackground(DisconnectNow);
        }

        void DisconnectNow()
        {
            api?.Dispose();
            api = null;
            ClearTown();
            // A fresh connection id makes in-flight presence replies compare unequal, so they are
            // discarded; the presence sequence restarts at 0.
            gatheringConnection = System.Guid.NewGuid().ToString();
            gatheringSequence = 0;
            State = null; Ready = false;
            Account = null; Dashboard = null; SelectedSlot = null;
            Characters = new JArray();
            Quests = new JObject(); Recipes = new JObject(); NpcWorld = null;
            ResetWildlife();
            Blocked = false;
            ++Generation;
            Status = "Sign in to continue your saved Keeper.";
            Changed?.Invoke();
        }

        /// <summary>
        /// Recoverable: network failures, cancellations or timeouts, HTTP 408, 429 and any status
        /// of 500 or above, and a 409 whose message starts with the stale-save text. Other API
        /// statuses and other exception types are not.
        /// </summary>
        internal static bool CanRecover(System.Exception error)
        {
            // A lost or ambiguous response may already have been recorded by
            // the server. Only an independent read-only state fetch is
            // automatic; the interrupted command is never repeated.
            if (error is System.Net.Http.HttpRequestException
                || error is System.Threading.Tasks.TaskCanceledException) return true;
            if (error is not WorkshopApiException api) return false;
            if (api.Status == 408 || api.Status == 429 || api.Status >= 500) return true;
            // The stale-write half of optimistic locking guarantees the failed
            // candidate did not commit, so reloading the revision is safe.
            return api.Status == 409 && api.Message.StartsWith("A newer save exists.", System.StringComparison.Ordinal);
        }

        void QueueRecovery(System.Exception error)
        {
            // Also accepts InvalidOperationException, which this class throws for malformed
            // replies, so a bad shape can still start a read-only retry.
            var recoverable = CanRecover(error) || error is System.InvalidOperationException;
            if (!Online || api == null || SelectedSlot == null || SelectedTownId == null ||
                !recoverable) return;
            recoveryPending = true;
            recoveryAttempts = 0;
            // The first read is tried 2 seconds later, bound to the connection, slot and town that
            // failed.
            recoveryAt = Time.unscaledTime + 2f;
            recoveryApi = api; recoverySlot = SelectedSlot; recoveryTown = SelectedTownId;
            Status = Status + " Reconnecting to read the latest server save…";
        }

        void TickRecovery()
        {
            if (!recoveryPending) return;
            // Recovery is bound to the session that failed. A new login/town/
            // Keeper owns its fresh screen.
            if (!Blocked || api != recoveryApi || SelectedSlot != recoverySlot ||
                SelectedTownId != recoveryTown) { recoveryPending = false; return; }
            // Waits for idle time and the retry delay; a Run skipped by a taken gate leaves the
            // attempt count unchanged, so the next frame tries again.
            if (Busy || foregroundQueued || Time.unscaledTime < recoveryAt) return;
            RecoverSession();
        }

        /// <summary>
        /// A background, recovery-flagged read: it rereads the session, checks it belongs to the
        /// same Keeper token and town, rereads quests and recipes, then adopts all of them and
        /// clears Blocked. The interrupted command is not sent again.
        /// </summary>
        async System.Threading.Tasks.Task RecoverSession()
        {
            await Run(async () =>
            {
                ++recoveryAttempts;
                try
                {
                    var connection = recoveryApi;
                    var result = await connection.Request("session");
                    if (api != connection || SelectedSlot != recoverySlot ||
                        SelectedTownId != recoveryTown)
                        return;
                    // A different slot or token means another Keeper session took over; this 409
                    // does not match the stale-save text, so retries stop.
                    if ((string)result["characterSlot"] != connection.Slot ||
                        (string)result["characterToken"] != connection.Token)
                        throw new WorkshopApiException(409,
                            "The active Keeper session changed. Sign in again.");
                    ValidateKeeperTown(result);
                    if (!(result["save"]?["state"]?["player"] is JObject) ||
                        ((int?)result["save"]?["revision"] ?? 0) < 1)
                        throw new System.InvalidOperationException("Recovery returned an incomplete save.");
                    var quests = await connection.Request("quests");
                    var recipes = await connection.Request("recipes");
                    if (!(quests["chains"] is JArray))
                        throw new System.InvalidOperationException("Recovery returned incomplete quests.");
                    Adopt(result); Quests = quests; Recipes = recipes; Ready = true;
                    Blocked = false; recoveryPending = false;
                    Status = "Connection restored. Latest server progress loaded; the interrupted action was not repeated.";
                    UnityEngine.Debug.Log("Veldador session recovery succeeded after " +
                        recoveryAttempts + " read-only attempt(s).");
                }
                catch (System.Exception error)
                {
                    // Retries continue only for recoverable errors and at most three attempts.
                    // Example: after attempt 1 the next comes 5 seconds later, after attempt 2 10
                    // seconds later, after attempt 3 recovery stops.
                    recoveryPending = recoveryAttempts < 3 && CanRecover(error);
                    recoveryAt = Time.unscaledTime + recoveryAttempts * 5;
                    Status = error.Message + (recoveryPending
                        ? " Reconnecting to read the server save…"
                        : " Automatic recovery stopped. Reload the server save or sign in again.");
                    UnityEngine.Debug.LogWarning("Veldador session recovery failed: " +
                        error.GetType().Name + (error is WorkshopApiException api ? " HTTP " + api.Status : "") +
                        "; attempt " + recoveryAttempts);
                }
            }, false, true, true);
        }
        // Adopt only the complete server-side representation.
        static JObject StartupBundle(JObject response) =>
            response["startup"] == null ? null : response["startup"] is JObject startup &&
            (int?)startup["version"] == 1 && startup["dashboard"] is JObject dashboard &&
            dashboard["keepers"] is JArray && dashboard["towns"] is JArray
                ? startup
                : throw new System.InvalidOperationException(
                    "The server returned incomplete startup data. Please retry loading.");
        // Recovery retries the read-only starting state; the interrupted,
        // possibly committed body is deliberately never repeated.
        bool recoveryPending;
        int recoveryAttempts;
        float recoveryAt;
        // Bind recovery to its origin so a newly selected Keeper/town never
        // inherits a read retry from its predecessor.
        WorkshopApi recoveryApi;
        string recoverySlot, recoveryTown;

        /// <summary>
        /// Set while a foreground caller waits for background work; Run, the polls and recovery all
        /// stand aside while it is true.
        /// </summary>
        bool foregroundQueued;
        /// <summary>
        /// Non-null only while a background Run holds the gate; this is what keeps IsWorking false
        /// for background refreshes.
        /// </summary>
        System.Threading.Tasks.TaskCompletionSource<bool> backgroundCompletion;
        /// <summary>
        /// Identifies this client's presence connection to the server; DisconnectNow replaces it,
        /// which invalidates pending presence replies.
        /// </summary>
        string gatheringConnection = System.Guid.NewGuid().ToString();
        /// <summary>
        /// Account whose invitation data the fields below hold; compared by reference in the public
        /// getters.
        /// </summary>
        JObject invitationAccount;
        JObject invitationSnapshot;
        string invitationCode;
        string invitationRecipient;
        string invitationStatus;
        /// <summary>
        /// Incremented for each presence request sent and reset to 0 on disconnect.
        /// </summary>
        int gatheringSequence;
        /// <summary>
        /// Send time of the last presence request, set before the request goes out; default means
        /// none since the last reset.
        /// </summary>
        System.DateTime lastPresence;
        float nextGrantCheck;
        float nextQuestPublicationCheck;

        public JObject Provisioning { get; private set; }
        /// <summary>
        /// Treats serverNow as milliseconds and adds local elapsed seconds times 1000. Example:
        /// serverNow 1000000 received 2.5 seconds ago gives 1002500.
        /// </summary>
        public double ProvisionNow => provisionTime +
            (Time.realtimeSinceStartup - provisionReceived) * 1000f;
        /// <summary>
        /// A background read of the provisioning catalog; it requires an objects array plus a
        /// shared garden scoped to the Keeper's town, then adopts the garden and the server clock
        /// through SetProvisionClock.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> LoadProvisioning()
        {
            var loaded = false;
            await Run(async () =>
            {
                Provisioning = null;
                var response = await api.Request("unity-provisioning");
                Provisioning = response;
                if (!(Provisioning["objects"] is JArray))
                    throw new System.InvalidOperationException(
                        "The gardening service returned no interaction catalog.");
                if (!(Provisioning["sharedGarden"] is JObject) ||
                    (string)Provisioning["gardenScope"] != "keeper-town")
                    throw new System.InvalidOperationException(
                        "Personal planters need the updated gardening service. Re-enter after the server update.");
                SetProvisionClock(Provisioning);
                loaded = true;
            }, false, false, true);
            return loaded;
        }

        /// <summary>
        /// Example: account "a", town "own", slot "2" give "a:own:2"; garden data cached for
        /// another owner reads as null.
        /// </summary>
        string GardenOwner => (string)Account?["id"] + ":" + SelectedTownId + ":" + SelectedSlot;
        public JObject GardenPlanting(string bedId) => gardenOwner == GardenOwner
            ? (sharedGarden?["beds"] as JObject)?[bedId] as JObject : null;
        /// <summary>
        /// A background read; the reply is applied only if the connection and garden owner are
        /// unchanged, and Changed is raised only when the garden changed or an error occurred.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshGarden()
        {
            if (!Ready || !Online) return;
            var owner = GardenOwner; var connection = api;
            var changed = false;
            await Run(async () =>
            {
                var garden = await connection.Request("garden-state");
                // A rebinding while awaiting discards this response.
                if (api == connection && owner == GardenOwner && Ready)
                    changed = SetProvisionClock(garden);
            }, false, background: true, notifyChanged: () => changed);
        }

        /// <summary>
        /// Adopts a sharedGarden from the reply and the server clock from serverNow. The first
        /// garden or a new owner gets a deep copy; later replies are merged into the same root
        /// object, removing missing fields and replacing changed ones, with beds merged bed by bed.
        /// It returns whether anything changed.
        /// </summary>
        bool SetProvisionClock(JObject response)
        {
            var changed = false;
            if (response?["sharedGarden"] is JObject next)
            {
                if (sharedGarden == null || gardenOwner != GardenOwner)
                { sharedGarden = (JObject)next.DeepClone(); gardenOwner = GardenOwner; changed = true; }
                else if (!JToken.DeepEquals(sharedGarden, next))
                {
                    // Keep the root object reference, but refresh/delete its
                    // fields. Callers can hold the previous reference.
                    foreach (var property in sharedGarden.Properties().ToArray())
                        if (next.Property(property.Name) == null) { property.Remove(); changed = true; }
                    // Example: beds {a, b} updated to {b', c} removes a, replaces b with b' and
                    // adds c, all inside the existing beds object.
                    foreach (var property in next.Properties())
                        if (!JToken.DeepEquals(sharedGarden[property.Name], property.Value))
                        {
                            changed = true;
                            if (property.Name == "beds" &&
                                sharedGarden["beds"] is JObject currentBeds)
                            {
                                if (property.Value is JObject nextBeds)
                                {
                                    foreach (var bed in currentBeds.Properties().ToArray())
                                        if (nextBeds.Property(bed.Name) == null) bed.Remove();
                                    foreach (var bed in nextBeds.Properties())
                                        if (!JToken.DeepEquals(currentBeds[bed.Name], bed.Value))
                                            currentBeds[bed.Name] = bed.Value.DeepClone();
                                    continue;
                                }
                            }
                            sharedGarden[property.Name] = property.Value.DeepClone();
                        }
                }
            }
            if (response?["serverNow"] != null)
            {
                provisionTime = (double)response["serverNow"];
                provisionReceived = Time.realtimeSinceStartup;
            }
            return changed;
        }
        JObject sharedGarden;
        string gardenOwner;
        double provisionTime;
        float provisionReceived;
        public bool PublicTownAdmitted { get; private set; }
        /// <summary>
        /// Outside the public model there is no admission step, so it returns true without a
        /// request; otherwise the server must confirm entry for the selected town.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> EnterPublicTown()
        {
            if (!PublicTowns) return true;
            var entered = false;
            await Run(async () =>
            {
                if (!Ready || !Online || SelectedTownId == null) return;
                var response = await api.Request("public-town-enter", new JObject {
                    ["playerId"] = Account["id"], ["connectionId"] = gatheringConnection });
                if ((bool?)response["entered"] != true || (string)response["townId"] != SelectedTownId)
                    throw new System.InvalidOperationException("The server did not confirm a place in this town.");
                entered = PublicTownAdmitted = true;
            }, false);
            return entered;
        }
        public async System.Threading.Tasks.Task LeavePublicTown()
        {
            // The flag is cleared before the request, so the town counts as left even if the leave
            // request fails.
            if (!PublicTowns || !PublicTownAdmitted) return; PublicTownAdmitted = false;
            await Run(async () =>
            {
                await api.Request("public-town-leave", new JObject { ["playerId"] = Account["id"] });
                ResetGathering();
            }, false, true);
        }

        /// <summary>
        /// Runs outside Run, so it is not gated by other work and errors reach the caller; a reply
        /// is returned only if the same connection, account, slot and town are still loaded.
        /// </summary>
        public async System.Threading.Tasks.Task<JObject> ReadRainPublication(bool revisionOnly)
        {
            if (!Ready || !Online || Blocked || api == null) return null;
            var connection = api;
            // Discard a response that arrives after the account or scene
            // binding changed.
            var account = Account;
            var slot = SelectedSlot;
            var townId = SelectedTownId;
            var response = await connection.Request(
                revisionOnly ? "unity-rain-revision" : "unity-rain");
            if (api != connection || Account != account || SelectedSlot != slot ||
                SelectedTownId != townId || !Ready || !Online) return null;
            return response;
        }

        string TownPreferenceKey => "Veldador.Town." + endpoint + "." + (string)Account?["id"];
        /// <summary>
        /// Returns the remembered town when it is still listed, else the first listed town, and
        /// null when the list is empty; with nothing remembered the lookup starts from own.
        /// </summary>
        public string PreferredTownId
        {
            get
            {
                var remembered = UnityEngine.PlayerPrefs.GetString(TownPreferenceKey, "own");
                return Towns.Any(t => (string)t["id"] == remembered)
                    ? remembered : (string)Towns.FirstOrDefault()?["id"];
            }
        }
        /// <summary>
        /// A missing list yields a new empty array each time, not a cached one.
        /// </summary>
        public JArray Towns => Dashboard?["towns"] as JArray ?? new JArray();
        public string SelectedTownName => (string)Towns.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == SelectedTownId)?["name"] ?? "Veldador";
        /// <summary>
        /// In the public model a Keeper is matched by slot alone; otherwise also by its town, with
        /// a missing town counted as own.
        /// </summary>
        public JObject KeeperSummary => PublicTowns
            ? Dashboard?["keepers"]?.FirstOrDefault(k => (string)k["slot"] == SelectedSlot) as JObject
            : Dashboard?["keepers"]?.FirstOrDefault(k => (string)k["slot"] == SelectedSlot && ((string)k["playTown"] ?? "own") == SelectedTownId) as JObject;
        /// <summary>
        /// In the public model every Keeper is counted regardless of id.
        /// </summary>
        public int TownKeeperCount(string id) => Dashboard?["keepers"]?.Count(k => PublicTowns || ((string)k["playTown"] ?? "own") == id) ?? 0;
        public int AccountKeeperCount => Dashboard?["keepers"]?.Select(k => (string)k["slot"]).Distinct().Count() ?? 0;
        public bool ChoosingTown => Account != null && SelectedTownId == null;

        /// <summary>
        /// Runs outside Run. It sends only for the bound connection's slot, a key matching the
        /// Keeper summary and an image of at most 1048576 bytes, and returns true only when the
        /// server reports it saved; errors are logged and return false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> PublishKeeperPortrait(string slot, string key, byte[] png)
        {
            var connection = api;
            if (connection == null || !Ready || connection.Slot != slot ||
                (string)KeeperSummary?["portraitKey"] != key || png.Length > 1048576) return false;
            try
            {
                var response = await connection.Request("keeper-portrait", new JObject
                {
                    ["slot"] = slot, ["key"] = key,
                    ["png"] = System.Convert.ToBase64String(png)
                });
                return (bool?)response["saved"] == true;
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning("Account portrait was not saved: " + error.Message);
                return false;
            }
        }

        void OnDestroy() { api?.Dispose(); }
        /// <summary>
        /// A failed relocation blocks the session so the old position is not saved over it; a
        /// success only updates Status.
        /// </summary>
        public void AdminUnstickResult(bool moved)
        { if (!moved) Blocked = true; Status = moved
            ? "An administrator moved your Keeper to a respawn grave. Location saved."
            : "The administrator's destination could not be applied safely. Sign out and reload the server save; the old location was not saved."; }
        /// <summary>
        /// Due only with a loaded, unblocked Keeper, no presence request in flight and
        /// PresenceCadence allowing a send.
        /// </summary>
        public bool PresenceDue => Ready && Online && !Blocked && (presenceRequest == null || presenceRequest.IsCompleted) &&
            PresenceCadence.Ready(lastPresence, presenceCompleted, System.DateTime.UtcNow);
        System.Threading.Tasks.Task presenceRequest;
        System.DateTime presenceCompleted;
        /// <summary>
        /// Concurrent callers share the one in-flight request instead of sending a second.
        /// </summary>
        System.Threading.Tasks.Task GatheringPresence()
        {
            if (presenceRequest != null && !presenceRequest.IsCompleted) return presenceRequest;
            return presenceRequest = SendGatheringPresence();
        }
        /// <summary>
        /// Skips the send when PresenceCadence rejects the timing. The binding is captured before
        /// sending and the reply is dropped if it changed. A 409 or 403 in a public town revokes
        /// admission before the error propagates, and the completion time is recorded whether or
        /// not the request succeeds.
        /// </summary>
        async System.Threading.Tasks.Task SendGatheringPresence()
        {
            if (!PresenceCadence.Ready(lastPresence, presenceCompleted, System.DateTime.UtcNow)) return;
            var connection = gatheringConnection; var account = Account;
            var slot = SelectedSlot;
            var townId = SelectedTownId;
            // Records Generation, not gatheringSequence: wildlife and boss snapshots are applied
            // only when no state change bumped Generation during the request.
            var sequenceSent = Generation;
            lastPresence = System.DateTime.UtcNow;
            JObject response;
            try
            {
                var scene = InDungeon ? CaveSceneId : "outside";
                response = await api.Request("town", new JObject
                {
                    ["command"] = "presence", ["playerId"] = Account["id"],
                    ["connectionId"] = gatheringConnection,
                    ["sequence"] = ++gatheringSequence,
                    ["scene"] = scene,
                    ["x"] = -player.position.x * 31f,
                    ["y"] = player.position.z * 31f,
                    ["unityHeight"] = player.position.y,
                    ["unityYaw"] = KeeperPresencePose.Yaw(player),
                    ["keeperSwimming"] = player.GetComponent<Veldador.Prototype.DesktopPlayer>()?.IsSwimming == true,
                    ["keeperInCombat"] = KeeperPresencePose.InCombat(),
                    ["keeperClimbing"] = player.GetComponent<Veldador.Prototype.DesktopPlayer>()?.Traversal?.Climbing == true,
                    ["airbornePose"] = Veldador.Game.WildlifeCombat.KeeperDown
                        || Veldador.Game.KeeperTravelForm.Active
                        ? null
                        : player.GetComponent<Veldador.Prototype.DesktopPlayer>()?.AirbornePresence.Snapshot(Time.unscaledTime),
                    ["parishPose"] = Veldador.Game.ParishCrystal.Presence(),
                    ["pickupPose"] = Veldador.Game.KeeperPickupPresence.Snapshot(),
                    ["keeperRespawning"] = Veldador.Game.WildlifeCombat.KeeperDown,
                    ["adminUnstickProtocol"] = 1,
                    ["unityResurrections"] = (int?)State?["unityCombat"]?["resurrections"] ?? 0,
                    ["wildlifeProtocol"] = 1, ["wildlife"] = InDungeon ? new JArray() :
                        (JArray)WildlifePresence.DeepClone()
                });
            }
            catch (WorkshopApiException error)
                when (PublicTowns && (error.Status == 409 || error.Status == 403))
            { PublicTownAdmitted = false; throw; }
            finally { presenceCompleted = System.DateTime.UtcNow; }
            // Never apply a response that belongs to another session binding.
            if (connection != gatheringConnection || account != Account ||
                slot != SelectedSlot || townId != SelectedTownId) return;
            // A fresh administrator relocation nonce triggers an immediate
            // grant check.
            if (response["adminUnstickId"] is JToken freshNonce &&
                freshNonce.Type == JTokenType.String &&
                (string)response["adminUnstickId"] !=
                    (string)State?["adminUnstick"]?["id"])
                nextGrantCheck = 0;
            // Applies the reply as one snapshot; a reply without materials throws before any peers
            // or drops are replaced.
            using (new Veldador.Game.GraphicsPathDiagnostics.Scope(
                "Update/Town presence response apply"))
            {
                SharedMaterials = response["resources"] as JObject
                    ?? throw new System.InvalidOperationException("The shared town did not return its materials.");
                TownPeers = response["peers"] as JArray ?? new JArray();
                GroundDrops = response["groundDrops"] as JObject;
                TownPresenceReceivedAt = System.DateTime.UtcNow;
                // Both systems receive this same cohesive snapshot.
                WildlifePeers = TownPeers;
                // Only install wildlife that arrived for the same generation.
                if (sequenceSent == Generation)
                    SharedWildlife = response["townWildlife"] as JObject;
                SharedNpcRoutes = response["npcRoutes"] as JObject;
                if (InDungeon && sequenceSent == Generation &&
                    response["dungeonBosses"] is JObject dungeonBosses)
                    DungeonBosses = dungeonBosses;
            }
        }

        /// <summary>
        /// Looks up the expedition chain; a missing, completed or abandoned quest is not ready. A
        /// chain with a dungeon-boss step counts as ready; without one, boss-5 must already be
        /// among the done steps.
        /// </summary>
        public bool CinderExpeditionReady
        {
            get
            {
                var quest = (Quests?["chains"] as JArray)?.OfType<JObject>()
                    .FirstOrDefault(q => (string)q["id"] == "what-survived-the-fire");
                var progress = quest?["progress"] as JObject;
                if (progress == null || (bool?)progress["complete"] == true || (bool?)progress["abandoned"] == true) return false;
                var steps = quest?["steps"] as JArray;
                if (steps?.Any(s => (string)s["type"] == "dungeon-boss") != true)
                    return (progress["done"] as JArray)?.Any(s => (string)s == "boss-5") == true;
                return true;
            }
        }

        /// <summary>
        /// Requires the cave, idle and unblocked; presence is refreshed first and the cave and
        /// block are checked again, then the step is advanced through a quest command. It returns
        /// true only when Command produced a reply, and a missing progress revision is sent as 0.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RecordCinderSection(
            JObject chain, JObject step, string choice = "")
        {
            if (!InDungeon || IsWorking || Blocked || chain == null || step == null) return false;
            await RefreshDungeonPresence();
            if (!InDungeon || Blocked) return false;
            return await Command(new JObject
            {
                ["command"] = "advance", ["chainId"] = chain["id"],
                ["stepId"] = step["id"],
                ["progressRevision"] = (int?)chain["progress"]?["revision"] ?? 0,
                ["connectionId"] = gatheringConnection, ["choice"] = choice
            }, "quest-command") != null;
        }
    }
}
