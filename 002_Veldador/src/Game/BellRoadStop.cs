/*
 * Opens a Bell Roads map when a keeper rings a bell in person, then runs discovery, travel and
 * parish binding through the session while that map stays open. Ring checks the player and records
 * the keeper slot, town and account. It then gathers the scene's stops that have ids and asks the
 * session for known roads; Travel and BindParish send later commands for the same stop. One static
 * open stop holds the map, and the component is enabled only for that time, so Update can close
 * it. Each close increments opening, and async replies compare against it to drop results from an
 * earlier visit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Prototype;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// A discoverable parish bell. Ringing it in person records a permanent spawn and
    /// may later reveal other Bell Roads. Travel is deliberately restricted to the
    /// verified, synchronized state command for the exact bell and its target.
    /// </summary>
    [DisallowMultipleComponent]
    [SelectionBase]
    public sealed class BellRoadStop : MonoBehaviour
    {
        public string stopName = "Name this travel point";
        [HideInInspector]
        public string stopId;
        public Transform arrival;
        public AudioClip toll;
        /// <summary>
        /// Set in Awake from the first stop that has a toll clip; later stops leave it unchanged.
        /// </summary>
        internal static AudioClip ParishToll { get; private set; }
        /// <summary>
        /// Only one stop holds the map at a time; Ring refuses while any is open, and OnDisable
        /// clears it.
        /// </summary>
        private static BellRoadStop open;
        public static bool IsOpen => open;
        /// <summary>
        /// True when the session state's parish churchId equals this stop's id; false with no flow
        /// or no parish entry.
        /// </summary>
        internal bool PrimaryParish => (string)flow?.session.State?["parish"]?["churchId"] == stopId;
        internal bool CanBindParish => parishAvailable && !pending && SameKeeper &&
                                       Near(flow.player.transform.position) && !PrimaryParish;
        /// <summary>
        /// The visit snapshot means a reply that arrives after the map closed or reopened leaves
        /// status alone, and pending is released only for the same visit.
        /// </summary>
        internal async void BindParish()
        {
            if (!CanBindParish) return;
            uint visit = opening;
            pending = true;
            try
            {
                // The delegate reports whether this visit, keeper and range still hold; a null
                // result shows the session's own status message.
                JObject result = await flow.session.ParishCommand("parish-bind", stopId, () =>
                    this && visit == opening && SameKeeper && Near(flow.player.transform.position));
                if (this && visit == opening && SameKeeper)
                    status = result == null ? flow.session.Status : stopName + " is now your primary parish.";
            }
            finally { if (this && visit == opening) pending = false; }
        }
        internal static BellRoadStop Active => open;
        internal int StopCount => stops.Count;
        internal BellRoadStop StopAt(int index) => stops[index];
        internal IDisposable ControllerScope() => controller.Begin(stopId, this);
        private GameFlow flow;
        private string keeper, town, account, status;
        private BellRoadStop selected;
        private bool pending, parishAvailable;
        /// <summary>
        /// Incremented on every disable, so async work can compare its captured value to find that
        /// the map was closed in between.
        /// </summary>
        private uint opening;
        private readonly List<BellRoadStop> stops = new List<BellRoadStop>();
        /// <summary>
        /// Stop ids the server reports as roads; cleared and refilled on each ring reply.
        /// </summary>
        private readonly HashSet<string> known = new HashSet<string>();
        private readonly ControllerDialogFocus controller = new ControllerDialogFocus();
        internal const string PanelName = "Bell Roads";
        private void Update()
        {
            if (open != this) return;
            // Switching keeper, town or account, leaving the bell's radius or pressing cancel
            // closes the map by disabling this component.
            if (!SameKeeper || !Near(flow.player.transform.position) || ControllerInput.CancelPressed)
            {
                CloseMap();
                return;
            }
            controller.Poll();
        }
        internal bool Pending => pending;
        internal bool Valid => SameKeeper;
        internal bool Known(BellRoadStop stop) => known.Contains(stop.stopId);
        internal BellRoadStop Selected => selected;
        /// <summary>
        /// Travel needs a known destination other than this bell, the same keeper in range, no
        /// pending request, and no block, dungeon, downed keeper or combat.
        /// </summary>
        internal bool CanTravel => !pending && selected && selected != this &&
                                   Known(selected) && SameKeeper &&
                                   Near(flow.player.transform.position) &&
                                   !flow.session.Blocked && !flow.session.InDungeon &&
                                   !WildlifeCombat.KeeperDown && !KeeperPresencePose.InCombat();
        internal string Status => status;
        internal void Select(BellRoadStop stop)
        {
            if (pending) return;
            selected = stop;
            // Three messages: this bell, an unknown bell that must be rung in person, or just the
            // known destination's name.
            status = stop == this ? "You are at " + stopName + "."
                : !Known(stop) ? stop.stopName + " · Ring this bell in person to unlock it."
                : stop.stopName;
        }
        internal void Travel() { if (CanTravel) _ = Submit(selected.stopId); }
        internal void CloseMap() { enabled = false; }
        private void Awake()
        {
            if (toll && !ParishToll) ParishToll = toll;
            // Starts disabled, so Update runs only while this stop's map is open.
            enabled = false;
        }
        private void OnDisable()
        {
            if (open == this) open = null;
            controller.Reset();
            // Invalidates any request still waiting on a reply for the closed visit.
            opening++;
            pending = false;
            selected = null;
            stops.Clear();
            known.Clear();
        }
        /// <summary>
        /// Compares squared distance with 3.5 squared (12.25): an offset of (3, 0, 2) gives 13 and
        /// is out of reach, while (2, 1, 2) gives 9 and is in reach.
        /// </summary>
        public bool Near(Vector3 position) { var d = position - transform.position; return d.sqrMagnitude <= 3.5f * 3.5f; }
        public void Ring(GameFlow owner)
        {
            if (!owner || !owner.Entered || IsOpen) return;
            if (owner.Practice || !owner.session.Ready || !owner.session.Online)
            { owner.workshop.mouse.message = "Choose a saved Keeper to discover Bell Roads."; return; }
            if (!Near(owner.player.transform.position))
            { owner.workshop.mouse.message = "Move closer to ring the bell."; return; }
            if (WildlifeCombat.KeeperDown || KeeperPresencePose.InCombat() ||
                owner.session.InDungeon)
            { owner.workshop.mouse.message = "Finish combat before ringing the bell."; return; }
            // These identity values are what SameKeeper later compares the live session against.
            flow = owner;
            keeper = flow.session.SelectedSlot;
            town = flow.session.SelectedTownId;
            account = (string)flow.session.Account?["id"];
            var hud = flow.GetComponent<KeeperHud>();
            // Without a KeeperHud on the flow, no map opens.
            if (!hud) return;
            // Discovery is scene-local.
            foreach (var candidate in FindObjectsByType<BellRoadStop>(FindObjectsInactive.Exclude))
                if (candidate.gameObject.scene == gameObject.scene && !string.IsNullOrEmpty(candidate.stopId))
                    stops.Add(candidate);
            hud.OpenBellMap();
            controller.Reset();
            open = this; enabled = true;
            owner.player.GetComponent<TownMapTravel>()?.Cancel();
            // A null destination asks for discovery, and the reply carries the parishes and known
            // roads.
            _ = Submit(null);
        }
        private bool SameKeeper => flow != null && flow.Entered && flow.session.Online && flow.session.Ready &&
                                   flow.session.SelectedSlot == keeper && flow.session.SelectedTownId == town &&
                                   (string)flow.session.Account?["id"] == account;
        private async Task Submit(string destination)
        {
            if (pending || !SameKeeper || !Near(flow.player.transform.position)) return;
            uint visit = opening;
            pending = true;
            status = destination == null ? "Ringing the bell…" : "Listening for the answering bell…";
            try
            {
                // Besides the identity and range checks, the delegate requires this stop to still
                // hold the map and the keeper to be neither in combat nor downed.
                var data = await flow.session.UseBell(stopId, destination, () => this != null && visit == opening && open == this && SameKeeper &&
                    Near(flow.player.transform.position) && !KeeperPresencePose.InCombat() && !WildlifeCombat.KeeperDown);
                // Replies for a closed or reopened map, or for a different keeper, are discarded.
                if (this == null || visit != opening || open != this || !SameKeeper) return;
                if (data == null) { status = flow.session.Status; return; }
                if (toll && EffectsPreferences.Audible)
                    AudioSource.PlayClipAtPoint(toll, flow.player.transform.position, EffectsPreferences.Volume);
                if (destination != null)
                {
                    flow.workshop.mouse.message = "You arrive by the Bell Road.";
                    // Disabling closes the map through OnDisable, which clears the stops, the
                    // roads and the selection.
                    enabled = false;
                }
                else
                {
                    // Refresh the available parishes from the response instead of
                    // retaining whichever Parish was current when the map opened.
                    parishAvailable = data["parishes"] is JArray parishes
                        && System.Linq.Enumerable.Any(parishes, id => (string)id == stopId);
                    known.Clear();
                    foreach (JToken road in (JArray)data["roads"]) known.Add((string)road["id"]);
                    // With one known road or none, the player is told to ring another bell; two or
                    // more ids give the gold-bell prompt.
                    status = known.Count <= 1
                        ? "Ring another church bell in person to unlock your first route."
                        : "Select a gold bell to choose a destination.";
                }
            }
            finally { if (visit == opening) pending = false; }
        }
    }
}
