/*
 * Runs the player's passage into and out of a town and the admin unstick moves made while there.
 * Entering applies the keeper model, places the player and records the current unstick request and
 * character identity. Session changes and saves then poll for new unstick requests and run each on
 * a coroutine. Every leave or application quit first saves a location checkpoint and shows a
 * blocking dialog while the save runs or after it fails. The static BlocksWorld flag joins entry,
 * exit, unstick and crystal state for other components to read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Veldador.UI;
using Veldador.Prototype;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// A negative execution order makes Awake and Update run before scripts with the default order,
    /// so Current is set before they read it.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class GameFlow : MonoBehaviour
    {
        public static GameFlow Current { get; private set; }

        public WorkshopSession session;
        public WorkshopPanel workshop;
        public DesktopPlayer player;
        public DesktopCamera cameraRig;
        private string shownLook;
        private KeeperAccountPortrait accountPortrait;

        public bool AdminUnstickPending { get; private set; }
        string adminUnstickIdentity, appliedAdminUnstick;
        Coroutine adminUnstickRoutine;

        /// <summary>
        /// Account id, town and slot joined by colons, for example "a1:t2:3"; a null part becomes
        /// an empty string, so any change in any part gives a different key.
        /// </summary>
        string AdminUnstickIdentity =>
            (string)session?.Account?["id"] + ":"
            + session?.SelectedTownId + ":" + session?.SelectedSlot;

        /// <summary>
        /// Treats the request already in the state as applied, so a request present when the player
        /// enters is not replayed.
        /// </summary>
        void RememberAdminUnstick()
        {
            adminUnstickIdentity = AdminUnstickIdentity;
            appliedAdminUnstick = (string)session?.State?["adminUnstick"]?["id"];
            AdminUnstickPending = false;
        }

        /// <summary>
        /// Resets whenever the player is out of a live town or the character context changed,
        /// cancelling any running move. Otherwise it starts one coroutine per new request id; the
        /// request is deep-cloned so later state changes cannot alter the move in flight.
        /// </summary>
        void ObserveAdminUnstick()
        {
            if (!Entered || Practice || adminUnstickIdentity != AdminUnstickIdentity)
            {
                if (adminUnstickRoutine != null) StopCoroutine(adminUnstickRoutine);
                adminUnstickRoutine = null;
                RememberAdminUnstick();
                return;
            }

            var request = session?.State?["adminUnstick"] as JObject;
            var id = (string)request?["id"];
            if (string.IsNullOrEmpty(id) || id == appliedAdminUnstick || AdminUnstickPending) return;
            AdminUnstickPending = true;
            adminUnstickRoutine = StartCoroutine(ApplyAdminUnstick(
                id, AdminUnstickIdentity, (JObject)request.DeepClone()));
        }

        /// <summary>
        /// Called before a save: it first gives a new request the chance to start, then reports
        /// whether saving may go ahead.
        /// </summary>
        public bool PrepareAdminUnstickForSave()
        {
            ObserveAdminUnstick();
            return !AdminUnstickPending;
        }

        /// <summary>
        /// Waits up to 120 real seconds for dungeon travel to end, asking it to exit once a second
        /// whenever it is not busy. It abandons silently if the player leaves or the identity
        /// changes, and reports failure to the session on timeout.
        /// </summary>
        IEnumerator ApplyAdminUnstick(string id, string identity, JObject move)
        {
            var travel = GetComponent<TestDungeonTravel>();
            var deadline = Time.realtimeSinceStartup + 120;
            while (travel != null && (travel.Inside || travel.Busy))
            {
                if (!Entered || identity != AdminUnstickIdentity) yield break;
                if (Time.realtimeSinceStartup >= deadline)
                {
                    session.AdminUnstickResult(false);
                    yield break;
                }
                if (!travel.Busy) travel.Exit();
                yield return new WaitForSecondsRealtime(1);
            }
            if (!Entered || identity != AdminUnstickIdentity) yield break;

            // An exception from the move is logged and counts as not acknowledged; pending is
            // cleared only on acknowledgement.
            var acknowledged = false;
            try { acknowledged = PlayerRecovery.MoveToSavedState(this, move); }
            catch (Exception error) { Debug.LogException(error); }
            if (acknowledged)
            {
                appliedAdminUnstick = id;
                AdminUnstickPending = false;
            }
            adminUnstickRoutine = null;
            session.AdminUnstickResult(acknowledged);
            // Observing again picks up any newer request that arrived while this one ran.
            if (acknowledged) ObserveAdminUnstick();
        }

        public bool Entered { get; private set; }
        public bool Practice { get; private set; }
        /// <summary>
        /// Requires a selected town, a ready session, no work in progress and no block.
        /// </summary>
        public bool CanEnter =>
            session.SelectedTownId != null && session.Ready
            && !session.IsWorking && !session.Blocked;
        enum LocationExit { Selection, SignOut, Application }
        readonly DialogContentLayout locationExitLayout = new DialogContentLayout();
        bool locationExitPending, allowApplicationQuit;
        string locationExitError;
        LocationExit requestedLocationExit;
        float nextLocationCheckpoint;
        float locationExitStarted;
        Vector2 locationExitScroll;

        /// <summary>
        /// False when there is no Current instance; otherwise true until entry and during any exit
        /// save, exit error, pending unstick or crystal commit.
        /// </summary>
        public static bool BlocksWorld =>
            Current != null && (!Current.Entered || Current.locationExitPending
                                || Current.locationExitError != null
                                || Current.AdminUnstickPending
                                || ParishCrystal.Committing);

        void Awake()
        {
            // When a reloaded flow is suppressed this instance does not become Current and
            // registers no quit or session handlers.
            if (DungeonSceneTransfer.SuppressReloadedFlow(this)) return;
            Current = this;
            InitializeLocationSaving();
            if (GetComponent<WorkbenchQuestMarkers>() == null)
                gameObject.AddComponent<WorkbenchQuestMarkers>();
            if (GetComponent<NightLightingPilot>() == null)
                gameObject.AddComponent<NightLightingPilot>();
            if (GetComponent<TravellingCompanion>() == null)
                gameObject.AddComponent<TravellingCompanion>();
            gameObject.AddComponent<TravellingCompanion>().EscortMoth = true;
            if (GetComponent<TownEnvironment>() == null)
                gameObject.AddComponent<TownEnvironment>();
            if (GetComponent<TownNpcs>() == null)
                gameObject.AddComponent<TownNpcs>();
            if (GetComponent<TownGathering>() == null)
                gameObject.AddComponent<TownGathering>();
            if (GetComponent<TownWildlife>() == null)
                gameObject.AddComponent<TownWildlife>();
            if (GetComponent<TownKeepers>() == null)
                gameObject.AddComponent<TownKeepers>();
            if (GetComponent<TownQuestObjects>() == null)
                gameObject.AddComponent<TownQuestObjects>();
            if (GetComponent<HomeRestoration>() == null)
                gameObject.AddComponent<HomeRestoration>();
            if (GetComponent<HomeCompanions>() == null)
                gameObject.AddComponent<HomeCompanions>();
            if (GetComponent<CompanionHomeSigns>() == null)
                gameObject.AddComponent<CompanionHomeSigns>();
            if (GetComponent<KeeperManorSign>() == null)
                gameObject.AddComponent<KeeperManorSign>();
            if (GetComponent<KeeperLantern>() == null)
                gameObject.AddComponent<KeeperLantern>();
            if (GetComponent<TownProvisioning>() == null)
                gameObject.AddComponent<TownProvisioning>();
            accountPortrait = gameObject.AddComponent<KeeperAccountPortrait>();
            session.Changed += OnSessionChanged;
        }

        /// <summary>
        /// Saves a location checkpoint at most every 15 unscaled seconds while in a live town with
        /// no dialog or unstick pending.
        /// </summary>
        void Update()
        {
            if (!Entered || Practice || AdminUnstickPending
                || locationExitPending || locationExitError != null
                || Time.unscaledTime < nextLocationCheckpoint) return;
            // The timer advances before the session checks, so a busy session waits another full
            // 15 seconds instead of retrying every frame.
            nextLocationCheckpoint = Time.unscaledTime + 15;
            if (session == null || session.Busy || session.IsWorking
                || session.Blocked || WildlifeCombat.KeeperDown) return;
            if (session.LocationNeedsCheckpoint())
                session.SaveLocationCheckpoint(true);
        }

        /// <summary>
        /// Unity cancels a quit when a wantsToQuit handler returns false. This handler starts the
        /// save and quits only after allowApplicationQuit is set. If an exit is already running,
        /// changing the destination is enough because the running task reads it when it finishes.
        /// </summary>
        bool SaveBeforeApplicationQuit()
        {
            if (allowApplicationQuit || !Entered || Practice) return true;
            requestedLocationExit = LocationExit.Application;
            if (!locationExitPending && locationExitError == null)
                ExitAfterLocationSave(LocationExit.Application);
            return false;
        }

        public void ReturnToCharacterSelection() =>
            ExitAfterLocationSave(LocationExit.Selection);

        public void SignOut() => ExitAfterLocationSave(LocationExit.SignOut);

        /// <summary>
        /// Overlapping calls are ignored. The save runs only in a live town with no unstick
        /// pending, and a downed keeper or a failed save becomes the dialog's error text. The
        /// destination is read again inside the callback, so a quit requested meanwhile still
        /// applies.
        /// </summary>
        async Task ExitAfterLocationSave(LocationExit destination)
        {
            if (locationExitPending) return;
            locationExitPending = true;
            locationExitStarted = Time.realtimeSinceStartup;
            locationExitError = null;
            requestedLocationExit = destination;
            try
            {
                if (Entered && !Practice && !AdminUnstickPending)
                {
                    if (WildlifeCombat.KeeperDown)
                        throw new InvalidOperationException(
                            "Resurrect before leaving so your return location can be saved safely.");
                    if (!await session.SaveLocationCheckpoint(false))
                        throw new InvalidOperationException(
                            session.Status + "\nYour latest location was not confirmed saved. You can retry or quit using your last confirmed server save.");
                }
                await session.LeavePublicTown();
                await session.AfterBackground(delegate
                {
                    Entered = false;
                    Practice = false;
                    workshop.Close();
                    if (requestedLocationExit == LocationExit.SignOut)
                        session.Disconnect();
                    else if (requestedLocationExit == LocationExit.Application)
                    {
                        allowApplicationQuit = true;
                        Application.Quit();
                    }
                });
            }
            catch (Exception error)
            {
                locationExitError = error.Message;
            }
            finally { locationExitPending = false; }
        }

        /// <summary>
        /// Draws only while an exit save runs or its error is shown.
        /// </summary>
        void OnGUI()
        {
            if (!locationExitPending && locationExitError == null) return;
            using (DialogTheme.Use())
            {
                var oldDepth = GUI.depth;
                var oldEnabled = GUI.enabled;
                var oldMatrix = GUI.matrix;
                GUI.enabled = true;
                GUI.depth = -1000;
                // Scales to fit a 1100 by 700 layout and never enlarges, for example 880 by 560
                // gives min(1, 0.8, 0.8) = 0.8 and a logical width of 1100.
                var scale = Mathf.Min(1f, Screen.width / 1100f,
                                      Screen.height / 700f);
                GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                var width = Screen.width / scale;
                var height = Screen.height / scale;
                var title = locationExitPending
                    ? "Saving your location…"
                    : "Location not saved";
                var rect = locationExitLayout.Fit(
                    new Rect(0, 20, Mathf.Min(460f, width - 48), 0),
                    title, false);
                rect.x = (width - rect.width) / 2f;
                rect.y = Mathf.Max(20f, (height - rect.height) / 2f);
                // The close control is offered only after the save ends; closing dismisses the
                // error.
                if (GameplayDialog.Begin(rect, title, !locationExitPending,
                                         !locationExitPending))
                    locationExitError = null;
                locationExitLayout.Begin(ref locationExitScroll);
                GUILayout.Label(locationExitPending
                    ? "Please wait before closing the game."
                    : locationExitError, DialogTheme.Body);
                if (!locationExitPending)
                {
                    if (GUILayout.Button("Try saving again"))
                        ExitAfterLocationSave(requestedLocationExit);
                    if (GUILayout.Button("Stay in game")) locationExitError = null;
                }
                // The unsaved quit appears at once on error, or after 15 real seconds of waiting.
                if (!locationExitPending
                    || Time.realtimeSinceStartup - locationExitStarted >= 15)
                {
                    GUILayout.Label("Quitting keeps your last confirmed server save. Your latest location or pending action may not be saved.", DialogTheme.Small);
                    if (GUILayout.Button("Quit game without waiting for save"))
                    {
                        allowApplicationQuit = true;
                        Application.Quit();
                    }
                }
                locationExitLayout.End();
                GUILayout.EndArea();
                // Mouse events inside the dialog are consumed so they do not reach controls drawn
                // beneath it.
                if (Event.current.isMouse && rect.Contains(Event.current.mousePosition))
                    Event.current.Use();
                GUI.depth = oldDepth;
                GUI.matrix = oldMatrix;
                GUI.enabled = oldEnabled;
            }
        }

        void InitializeLocationSaving() =>
            Application.wantsToQuit += SaveBeforeApplicationQuit;

        void DisposeLocationSaving() =>
            Application.wantsToQuit -= SaveBeforeApplicationQuit;

        /// <summary>
        /// Reapplies the keeper model only when characterLook changes. A live town visit ends if
        /// the session goes offline, or if public towns are on and admission is lost, since
        /// &amp;&amp; binds tighter than ||.
        /// </summary>
        void OnSessionChanged()
        {
            ObserveAdminUnstick();
            accountPortrait.Request(this);
            if (Entered && session.State != null
                && shownLook != (string)session.State["characterLook"])
            {
                shownLook = (string)session.State["characterLook"];
                KeeperModels.Load().ApplyToPlayer(
                    player, session.State, session.SelectedCharacter);
            }
            if (Entered && !Practice && (!session.Online
                    || session.PublicTowns && !session.PublicTownAdmitted))
            {
                Entered = false;
                workshop.Close();
            }
        }

        /// <summary>
        /// CanEnter is checked again after the awaits because the session may change while
        /// entering; a missing model asset also aborts entry.
        /// </summary>
        public async void Enter()
        {
            if (!CanEnter || !await session.EnterPublicTown()) return;
            await session.AfterBackground(delegate
            {
                if (!CanEnter) return;
                var models = KeeperModels.Load();
                if (models == null) return;
                models.ApplyToPlayer(player, session.State,
                                     session.SelectedCharacter);
                shownLook = (string)session.State["characterLook"];
                Practice = false;
                EnterTown();
            });
        }

        /// <summary>
        /// Ends the session connection before entering; the male model is applied only with native
        /// player assets enabled and a character other than "female".
        /// </summary>
        public void EnterPractice()
        {
            session.AfterBackground(delegate
            {
                // Practice is editor-only and runs offline.
                if (!Application.isEditor) return;
                session.Disconnect();
                Practice = true;
                var models = KeeperModels.Load();
                if (models && NativeGentlemanAssets.PlayerEnabled
                    && session.SelectedCharacter != "female")
                    models.ApplyToPlayer(player, session.State, "male");
                EnterTown();
            });
        }

        /// <summary>
        /// Practice always starts at spawn, and so does a live visit whose saved location cannot be
        /// restored. The unstick baseline is recorded before Entered turns true, so the first
        /// observation sees the current identity.
        /// </summary>
        void EnterTown()
        {
            workshop.Close();
            if (Practice || !SavedKeeperLocation.TryRestore(
                    player, session.State))
                player.ResetToSpawn();
            cameraRig.SnapToTarget();
            RememberAdminUnstick();
            Entered = true;
            if (!Practice) CombatAudio.Prepare(this);
        }

        void OnDestroy()
        {
            DisposeLocationSaving();
            if (session != null) session.Changed -= OnSessionChanged;
            if (Current == this) Current = null;
        }
    }
}
