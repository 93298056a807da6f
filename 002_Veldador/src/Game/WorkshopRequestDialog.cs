/*
 * Runs an IMGUI dialog that lists a workshop station's requests from the session quest catalogue
 * and sends quest commands for the chosen one, and resolves where the book or cabinet sits in the
 * town scene. Open stores the station and owner identity, then starts an async Refresh. Each frame
 * Update either closes the dialog or moves the gamepad selection, and OnGUI draws the list, the
 * detail drawer and the action buttons. Async work captures the version counter and the owner
 * identity, so results that arrive after Close, a reopen or an identity change do not overwrite
 * busy or status.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>
    /// Normal work-site request chooser used by a workshop request book or returned-request cabinet. It reuses the NPC quest
    /// catalogue and acceptance/return path.
    /// </summary>
    public sealed class WorkshopRequestDialog : MonoBehaviour
    {
        /// <summary>
        /// Holds the action-button state for the request open in the drawer; bookActions holds the
        /// book-level actions shown when no request is open.
        /// </summary>
        private readonly QuestControllerActions controllerActions = new QuestControllerActions();
        private readonly QuestControllerActions bookActions = new QuestControllerActions();
        private List<NpcQuestEntries.Entry> controllerEntries = new List<NpcQuestEntries.Entry>();
        private readonly QuestDrawer drawer = new QuestDrawer();
        /// <summary>
        /// True while gamepad focus is on the book actions instead of the request list; it changes
        /// only while no request is open in the drawer.
        /// </summary>
        private bool bookTools;
        /// <summary>
        /// Catalogue the cached entries were built from, compared by reference so the list is
        /// rebuilt only when the session holds a different JObject.
        /// </summary>
        private JObject controllerCatalog;
        private string controllerSelected;
        private bool controllerInitialized;
        private bool revealController;
        /// <summary>
        /// Frame of the last reset; PollController handles no input on this frame.
        /// </summary>
        private int openedFrame;
        /// <summary>
        /// Rect of the selected row, captured on repaint so RevealControllerRow can scroll it into
        /// view.
        /// </summary>
        private Rect controllerRow;
        private static WorkshopRequestDialog current;
        private WorkshopRequestStation station;
        private readonly DialogContentLayout layout = new DialogContentLayout();
        private HudSnapshot materials;
        private Vector2 scroll;
        /// <summary>
        /// Identity captured at Open; a later mismatch closes the dialog and makes pending async
        /// results be discarded.
        /// </summary>
        private string owner;
        private string status;
        private bool busy;
        private bool synchronized;
        /// <summary>
        /// Bumped by every Refresh and by Close; async tasks compare it with their captured value
        /// before touching busy or status.
        /// </summary>
        private int version;

        private void ResetController()
        {
            controllerCatalog = null;
            controllerEntries.Clear();
            controllerSelected = null;
            controllerInitialized = revealController = false;
            controllerActions.Reset(true);
            bookActions.Reset(false);
            bookTools = false;
            // Nulling controllerCatalog makes the next ControllerEntries call rebuild the list.
            openedFrame = Time.frameCount;
        }
        /// <summary>
        /// Returns the cached entries, rebuilt only when the catalogue reference changes. If the
        /// selected key is gone after a rebuild, the first entry is selected, and the drawer moves
        /// to it only if it was showing a request. For example, with entries [a, b], b selected and
        /// open, a new catalogue without b selects a and opens a.
        /// </summary>
        private List<NpcQuestEntries.Entry> ControllerEntries()
        {
            JObject catalog = Flow.session.Quests;
            if (ReferenceEquals(controllerCatalog, catalog)) return controllerEntries;
            controllerCatalog = catalog;
            controllerEntries = Entries(catalog, station.Archive);
            if (!controllerEntries.Any(e => e.Key == controllerSelected))
            {
                controllerSelected = controllerEntries.FirstOrDefault()?.Key;
                bool shouldDetail = drawer.Selected != null;
                drawer.Reset();
                controllerActions.Reset(true);
                if (shouldDetail && controllerSelected != null) drawer.Select(controllerSelected);
                revealController = true;
            }
            return controllerEntries;
        }
        // OnGUI used a frame-stable cached snapshot; Update only moves the selection. Hovering,
        // focus and route-only status changes therefore cannot feed back into the request menu.
        private void PollController()
        {
            // Input is ignored without an active controller and on the frame the dialog was reset.
            if (!ControllerInput.Available || !ControllerInput.UsingController || Time.frameCount == openedFrame) return;
            if (ControllerInput.Pressed(ControllerAction.Cancel))
            {
                // Cancel first closes the request detail and closes the whole dialog only when no
                // detail is open.
                if (drawer.Selected != null)
                {
                    drawer.Reset();
                    controllerActions.Reset(true);
                }
                else Close();
                return;
            }
            var entries = ControllerEntries();
            if (!controllerInitialized && controllerSelected != null)
            {
                // The first poll is the first opportunity to reveal the default selection;
                // everything earlier in OnGUI must stay passive so repaint can't overrule it.
                controllerInitialized = true;
                drawer.Select(controllerSelected);
                revealController = true;
            }
            var gamepad = Gamepad.current;
            if (gamepad == null) return;
            // Left and right switch between list and book actions while no detail is open, and
            // between list and action buttons while one is open; neither block changes
            // drawer.Selected, so only one applies.
            if (drawer.Selected == null)
            {
                if (gamepad.dpad.right.wasPressedThisFrame) bookTools = true;
                if (gamepad.dpad.left.wasPressedThisFrame) bookTools = false;
            }
            if (drawer.Selected != null)
            {
                if (gamepad.dpad.left.wasPressedThisFrame) controllerActions.FocusActions = false;
                if (gamepad.dpad.right.wasPressedThisFrame) controllerActions.FocusActions = true;
            }
            // Down gives +1, up gives -1, and both on the same frame cancel to 0.
            int dy = (gamepad.dpad.down.wasPressedThisFrame ? 1 : 0)
                - (gamepad.dpad.up.wasPressedThisFrame ? 1 : 0);
            // In the book actions the move and confirm go to bookActions, and the return keeps the
            // request-list handling below from running.
            if (drawer.Selected == null && bookTools)
            {
                bookActions.FocusActions = true;
                bookActions.Move(dy);
                if (ControllerInput.DialogueConfirmPressed()) bookActions.Confirm();
                return;
            }
            if (drawer.Selected != null && controllerActions.FocusActions)
            {
                controllerActions.Move(dy);
            }
            else if (dy != 0 && entries.Count > 0)
            {
                // A missing selection gives -1, so moving down lands on the first entry and moving
                // up is clamped to it. With 3 entries and the last selected, +1 clamps to index 2,
                // the key is unchanged and nothing is reset.
                int at = entries.FindIndex(e => e.Key == controllerSelected);
                string next = entries[Mathf.Clamp(at + dy, 0, entries.Count - 1)].Key;
                if (next != controllerSelected)
                {
                    controllerSelected = next;
                    if (drawer.Selected != null) drawer.Select(next);
                    controllerActions.Reset(false);
                    revealController = true;
                }
            }
            // Confirm goes through three stages: it opens the selected request, then focuses its
            // actions, then confirms the focused action.
            if (!ControllerInput.DialogueConfirmPressed() || controllerSelected == null) return;
            if (drawer.Selected != controllerSelected)
            {
                drawer.Select(controllerSelected);
                controllerActions.Reset(true);
            }
            else if (!controllerActions.FocusActions) controllerActions.FocusActions = true;
            else controllerActions.Confirm();
        }
        private void MeasureControllerRow(string key, Rect rect)
        {
            // Only repaint events carry final layout rects, so the row is recorded only then.
            if (key == controllerSelected && Event.current.type == EventType.Repaint) controllerRow = rect;
        }
        private void RevealControllerRow(float height)
        {
            // Scrolls once per reveal request and only by as much as needed. With row 300–340,
            // scroll 0 and height 200, the row is below the view and scroll becomes 340 − 200 =
            // 140.
            if (!revealController || Event.current.type != EventType.Repaint || height <= 0f) return;
            revealController = false;
            if (controllerRow.yMin < scroll.y) scroll.y = controllerRow.yMin;
            else if (controllerRow.yMax > scroll.y + height) scroll.y = controllerRow.yMax - height;
            scroll.y = Mathf.Max(0f, scroll.y);
        }
        private void DrawControllerHint()
        {
            if (ControllerInput.UsingController) GUILayout.Label(
                drawer.Selected == null
                    ? (bookTools ? "D-pad ↑/↓ · Book actions   ← · Requests   A · Select   B · Close"
                        : "D-pad ↑/↓ · Requests   → · Book actions   A · Open   B · Close")
                    : (controllerActions.FocusActions
                        ? "D-pad ↑/↓ · Actions   ← · Requests   A · Select   B · Back"
                        : "D-pad ↑/↓ · Requests   → · Actions   A · Actions   B · Back"), DialogTheme.Small);
        }
        public static bool IsOpen => current != null && current.station != null;
        private void Awake() => materials = new HudSnapshot();
        private GameFlow Flow => GetComponent<GameFlow>();
        /// <summary>
        /// Joins account id, selected town and slot with colons; a null account gives an empty id
        /// part.
        /// </summary>
        private string Identity => (string)Flow.session.Account?["id"] + ":" + Flow.session.SelectedTownId + ":" + Flow.session.SelectedSlot;
        /// <summary>
        /// Allows commands only with the station in range, the same identity that opened the
        /// dialog, a successful refresh, no request in flight, and a session that is neither
        /// working nor blocked.
        /// </summary>
        private bool CanAct =>
            station != null && station.InRange()
            && owner == Identity && synchronized && !busy && !Flow.session.IsWorking && !Flow.session.Blocked;

        /// <summary>
        /// The archive flag picks the journey id for the cabinet or the book. Entries are kept only
        /// if locked or given a marker style. The archive then drops offers and locked entries and
        /// adds unfinished, unabandoned chains with a matching turn-in target that are not already
        /// listed. These chain-only entries have no Step, which Details and DrawControllerActions
        /// treat as "return here". The result is sorted by marker priority, highest first.
        /// </summary>
        internal static List<NpcQuestEntries.Entry> Entries(JObject catalog, bool archive)
        {
            string journeyId = archive ? "hall-library-jobs" : "commission-book";
            var list = NpcQuestEntries.For(catalog ?? new JObject(), journeyId)
                .Where(e => e.Locked || QuestMarkerStyle.For(e) != null).ToList();
            if (archive)
            {
                list.RemoveAll(e => e.Offer || e.Locked);
                // Unfinished, unabandoned requests that can be returned here are listed as well.
                foreach (var chain in (catalog?["chains"] as JArray ?? new JArray()).Cast<JObject>())
                    if (chain["progress"] is JObject && (bool?)chain["progress"]?["complete"] != true
                        && (bool?)chain["progress"]?["abandoned"] != true
                        && (chain["turnInTargets"] as JArray ?? new JArray())
                            .Any(t => NpcQuestEntries.Matches(t, journeyId))
                        && !list.Any(e => JournalEntries.Key(e.Chain) == JournalEntries.Key(chain)))
                        list.Add(new NpcQuestEntries.Entry { Chain = chain });
            }
            return list.OrderByDescending(e => QuestMarkerStyle.For(e)?.Priority ?? 0).ToList();
        }

        internal void Open(WorkshopRequestStation target)
        {
            // Does not open while the session is working or blocked.
            if (Flow.session.IsWorking || Flow.session.Blocked) return;
            current = this;
            station = target;
            owner = Identity;
            status = "";
            ResetController();
            drawer.Reset();
            scroll = Vector2.zero;
            synchronized = false;
            // The refresh task is not awaited; its own version check handles a close that happens
            // before it finishes.
            _ = Refresh();
        }
        private async Task Refresh()
        {
            // If a newer Refresh or a Close bumps version first, this call returns early and
            // leaves busy and status to the newer state.
            int request = ++version;
            busy = true;
            bool ok = await Flow.session.RefreshNpcs(conversation: true);
            // this == null uses Unity's check for a destroyed component.
            if (this == null || request != version || owner != Identity) return;
            busy = false;
            synchronized = ok;
            status = ok ? "" : Flow.session.Status;
        }
        private void Close()
        {
            ResetController();
            station = null;
            // Bumping version invalidates pending Refresh, Submit and AcceptAll results. current
            // stays set, but IsOpen reads false because station is null.
            version++;
            busy = false;
            drawer.Reset();
        }
        private void Update()
        {
            if (station == null) return;
            // Closes when the game is left, the identity changes, the station goes out of range,
            // settings or the workshop open, or Escape is pressed.
            if (!Flow.Entered || owner != Identity || !station.InRange() || DesktopSettings.IsOpen
                || Flow.workshop.IsOpen || Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close();
            else { drawer.Tick(); PollController(); }
        }
        private void OnGUI()
        {
            using (var guard = GraphicsPathDiagnostics.Gui("WorkshopRequestDialog", Event.current))
            {
                if (station == null) return;
                var entries = ControllerEntries();
                var selected = entries.FirstOrDefault(e => e.Key == drawer.Selected);
                var oldMatrix = GUI.matrix; int oldDepth = GUI.depth; bool oldEnabled = GUI.enabled;
                using (DialogTheme.Use()) {
                    // Scales the GUI down to fit a 1400×700 reference size and never scales up; at
                    // 1280×720 s = min(1, 0.914, 1.029) = 0.914.
                    float s = Mathf.Min(1f, Mathf.Min(Screen.width / 1400f, Screen.height / 700f));
                    GUI.matrix = Matrix4x4.Scale(Vector3.one * s);
                    GUI.depth = -65;
                    // Screen size is divided by s so the panel is laid out in unscaled GUI units.
                    Rect panel = GameplayDialog.Left(Screen.width / s, Screen.height / s, float.MaxValue, float.MaxValue);
                    // The panel is at most 380 wide and otherwise half the available width after a
                    // 12-unit margin.
                    panel.width = Mathf.Min(380f, (panel.width - 12f) / 2f);
                    // The height is taken before layout.Fit changes the panel and is passed to the
                    // drawer.
                    float contentHeight = panel.height;
                    panel = layout.Fit(panel);
                    if (selected != null)
                        drawer.Draw(panel, contentHeight, true,
                            width => Details(selected, width),
                            width => DrawControllerActions(selected));
                    // Book-action focus is recomputed on every GUI event from bookTools and the
                    // drawer state.
                    bookActions.FocusActions = bookTools && drawer.Selected == null;
                    using var books = bookActions.Begin("book", Flow.session.Quests);
                    GUI.enabled = oldEnabled;
                    bool escaped = GameplayDialog.Begin(panel,
                        station.Archive ? "Completed Requests" : "Workshop Requests", !busy);
                    layout.Begin(ref scroll);
                    GUILayout.Label(station.Archive
                        ? "File finished requests here to collect your reward."
                        : "Choose a workshop request from the book.");
                    if (!station.Archive)
                    {
                        int offers = WorkshopRequestAcceptance.Offers(Flow.session.Quests).Count;
                        // Accept All is enabled only when the dialog can act and the catalogue has
                        // at least one offer.
                        GUI.enabled = oldEnabled && CanAct && offers > 0;
                        if (QuestPanelStyle.Action("Accept All (" + offers + ")", DialogTheme.Primary))
                            AcceptAll();
                        GUI.enabled = oldEnabled;
                    }
                    foreach (var entry in entries)
                    {
                        // A row is highlighted when the drawer shows it or when the gamepad cursor
                        // is on it; a click updates both so mouse and gamepad agree.
                        if (NpcQuestRow.Draw(entry, drawer.Selected == entry.Key
                            || (ControllerInput.UsingController && controllerSelected == entry.Key)))
                        {
                            controllerSelected = entry.Key;
                            controllerInitialized = true;
                            drawer.Select(entry.Key);
                            controllerActions.Reset(true);
                        }
                        MeasureControllerRow(entry.Key, GUILayoutUtility.GetLastRect());
                    }
                    if (entries.Count == 0) GUILayout.Label(station.Archive
                        ? "No accepted requests to return." : "No requests available right now.");
                    if (busy) GUILayout.Label("Updating requests…", DialogTheme.Small);
                    else if (!synchronized && QuestPanelStyle.Action("Refresh requests")) Refresh();
                    if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, DialogTheme.Small);
                    layout.End();
                    RevealControllerRow(GUILayoutUtility.GetLastRect().height);
                    DrawControllerHint();
                    DialogTheme.EndDialog();
                    QuestSupplyPresentation.PaintTooltip();
                    // Closing waits until the dialog and tooltip have been drawn for this event.
                    if (escaped) Close();
                }
                // Restores the GUI state saved at entry, so this dialog's scale, depth and enabled
                // flag do not affect other OnGUI code.
                GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.enabled = oldEnabled;
            }
        }
        /// <summary>
        /// Open requests show their objective. Locked ones show a single instruction sentence, and
        /// chain-only archive entries show one sentence per step. Locked and chain-only entries
        /// stop after their message, so rewards and acceptance appear only for entries with a step.
        /// </summary>
        private void Details(NpcQuestEntries.Entry entry, float width)
        {
            QuestPanelStyle.Header(entry.Chain, entry.Locked ? "Locked" : entry.Offer ? "Available" : "In progress");
            materials.State = Flow.session.State;
            if (entry.Step != null && !entry.Locked)
                QuestDetailBody.Objective(entry.Chain, entry.Step, materials, width);
            else if (entry.Locked)
                GUILayout.Label(QuestInstructionSentence.Read(entry.Step ?? entry.Chain, materials), QuestPanelStyle.Sentence);
            else
                foreach (JObject step in entry.Chain["steps"] as JArray ?? new JArray())
                    GUILayout.Label(QuestInstructionSentence.Read(step, materials), QuestPanelStyle.Sentence);
            GUILayout.Label((string)(entry.Step?["text"] ?? entry.Chain["description"]) ?? "");
            if (entry.Locked)
            {
                GUILayout.Label((string)entry.Chain["reason"] ?? "Not available yet.");
                return;
            }
            if (entry.Step == null)
            {
                GUILayout.Label("Finish this request at its work site, then return to this cabinet.");
                return;
            }
            if (entry.Offer)
                QuestSupplyPresentation.Acceptance(entry.Chain, width, EquipmentLabels.Female(materials.State));
            QuestSupplyPresentation.Rewards(entry.Step, width, EquipmentLabels.Female(materials.State));
            // objectiveBlocker takes precedence over blocker when both are present.
            string blocked = (string)(entry.Step["objectiveBlocker"] ?? entry.Step["blocker"]);
            if (!string.IsNullOrEmpty(blocked)) GUILayout.Label(blocked, DialogTheme.Small);
        }
        /// <summary>Draws the selected request's normal action buttons for cursor or gamepad.</summary>
        private void DrawControllerActions(NpcQuestEntries.Entry entry)
        {
            // The action scope opens for every entry, including locked and chain-only ones that
            // draw no buttons.
            using var _ = controllerActions.Begin(entry.Key, entry.Step);
            if (entry.Locked || entry.Step == null) return;
            // Disable the actions while the step reports a blocker or the dialog cannot act.
            string blocked = (string)(entry.Step["objectiveBlocker"] ?? entry.Step["blocker"]);
            // ANDs with the current enabled state so an outer disable still applies.
            GUI.enabled = GUI.enabled && CanAct && string.IsNullOrEmpty(blocked);
            if (entry.Offer)
            {
                if (QuestPanelStyle.Action(entry.Restart ? "Accept again" : "Accept request", DialogTheme.Primary))
                    Submit(entry.Key, entry.Restart ? "restart" : "accept");
                return;
            }
            // Each choice sends "advance" with its own id; plain steps send "advance" with an
            // empty choice.
            if (entry.Step["choices"] is JArray choices && choices.Count > 0)
            {
                foreach (JObject choice in choices)
                    if (QuestPanelStyle.Action((string)choice["text"], DialogTheme.Primary))
                        Submit(entry.Key, "advance", (string)choice["id"]);
                return;
            }
            // At the cabinet the label is always "Turn in request"; otherwise it is the step's
            // action text or "Continue".
            string action = station.Archive ? "Turn in request" : (string)entry.Step["action"] ?? "Continue";
            if (QuestPanelStyle.Action(action, DialogTheme.Primary)) Submit(entry.Key, "advance");
        }
        /// <summary>
        /// The entry is looked up again by key in the current catalogue, so the command is built
        /// from the latest step and is dropped if the request vanished, locked, or lost its step.
        /// The version is captured but not bumped; status is written only if the dialog, version
        /// and owner are unchanged, and busy is cleared only if the version is unchanged.
        /// </summary>
        private async Task Submit(string key, string command, string choice = "")
        {
            if (!CanAct) return;
            var entry = Entries(Flow.session.Quests, station.Archive).FirstOrDefault(e => e.Key == key);
            if (entry == null || entry.Locked || entry.Step == null) return;
            int request = version; busy = true;
            try { await Flow.session.Command(NpcQuestCommand.Create(entry, command, choice), "quest-command"); if (this != null && request == version && owner == Identity) status = Flow.session.Status; }
            finally { if (this != null && request == version) busy = false; }
        }
        /// <summary>
        /// Hands the acceptance runner a catalogue getter, a condition that is false once the
        /// dialog closes, the identity changes, the station leaves range or the session cannot act,
        /// a command sender, a status getter and a progress reporter. With 3 accepted and 1 skipped
        /// the result reads "3 request(s) accepted. 1 no longer available."
        /// </summary>
        private async Task AcceptAll()
        {
            if (!CanAct || station.Archive) return;
            int request = version; busy = true; status = "Accepting available repeatable requests…";
            try
            {
                var result = await WorkshopRequestAcceptance.Run(
                    () => Flow.session.Quests,
                    () => this != null && request == version && owner == Identity && Flow.Entered
                        && station != null && !station.Archive && station.InRange() && Flow.session.Ready
                        && !Flow.session.Blocked && !Flow.session.IsWorking,
                    command => Flow.session.Command(command, "quest-command"),
                    () => Flow.session.Status,
                    (index, total) => status = "Accepting request " + index + " of " + total + "…");
                if (this != null && request == version && owner == Identity)
                    status = result.Accepted + " request(s) accepted."
                        + (result.Skipped > 0 ? " " + result.Skipped + " no longer available." : "")
                        + (string.IsNullOrEmpty(result.Stopped) ? "" : " Stopped: " + result.Stopped);
            }
            finally { if (this != null && request == version) busy = false; }
        }
        /// <summary>
        /// Clears the static reference only if it still points at this instance.
        /// </summary>
        private void OnDestroy() { if (current == this) current = null; }
    }

    /// <summary>
    /// Finds the book or cabinet transform in the loaded scene, and its renderers and combined
    /// bounds.
    /// </summary>
    public static class WorkshopRequestLocations
    {
        public static Transform Resolve(bool archive)
        {
            // Search the loaded town scene's active objects first, otherwise every loaded transform.
            var scene = SceneManager.GetSceneByName("VeldadorTown");
            // Only active objects of the loaded town scene are searched; otherwise every transform
            // FindObjectsByType returns is used.
            return Resolve(scene.IsValid() && scene.isLoaded
                ? scene.GetRootGameObjects()
                    .SelectMany(r => r.GetComponentsInChildren<Transform>()).Where(t => t.gameObject.activeInHierarchy).ToArray()
                : UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), archive);
        }
        /// <summary>
        /// Lookup order: anchor components for the role, then exact object names, then, for the
        /// book only, the nearest "a_Book" transform closer than 3 units to the commission desk
        /// (sqrMagnitude &lt; 9). Several anchors or several name matches throw, SingleOrDefault
        /// throws on more than one desk, and no match returns null.
        /// </summary>
        public static Transform Resolve(Transform[] nodes, bool archive)
        {
            var named = nodes.Where(t => t.TryGetComponent(out WorkshopRequestAnchor anchor) && anchor.completedRequests == archive).ToArray();
            if (named.Length > 0) return Unique(named, archive);
            string[] names = archive ? new[] { "hall-library-jobs" } : new[] { "commission-book", "Commission Book", "Repair Request Book" };
            var exactName = nodes.Where(t => names.Contains(t.name)).ToArray();
            if (exactName.Length > 0)
                return Unique(exactName, archive);
            if (archive)
                return null;
            var desk = nodes.SingleOrDefault(t => t.name == "hall-commission-desk");
            if (desk == null) return null;
            // Some legacy scenes use numbered books ("a_Book (21)"); take the nearest one close to the desk.
            return nodes.Where(t => t.name.StartsWith("a_Book", System.StringComparison.Ordinal)
                && (t.position - desk.position).sqrMagnitude < 9f)
                .OrderBy(t => (t.position - desk.position).sqrMagnitude).FirstOrDefault();
        }
        private static Transform Unique(Transform[] candidates, bool archive)
        {
            if (candidates.Length != 1) throw new System.InvalidOperationException(
                "More than one " + (archive ? "request cabinet" : "request book") + " is assigned. Keep one Workshop Request Anchor for each role.");
            return candidates[0];
        }
        /// <summary>
        /// Returns an empty array when no station transform is found.
        /// </summary>
        public static Renderer[] Parts(bool archive)
        {
            var root = Resolve(archive);
            return root ? root.GetComponentsInChildren<Renderer>() : System.Array.Empty<Renderer>();
        }
        /// <summary>
        /// Merges the bounds of every enabled renderer under root into one box and throws when none
        /// is enabled.
        /// </summary>
        public static Bounds Bounds(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            if (renderers.Length == 0) throw new System.InvalidOperationException("No visible model on " + root.name);
            Bounds box = renderers[0].bounds;
            foreach (var renderer in renderers.Skip(1)) box.Encapsulate(renderer.bounds);
            return box;
        }
    }
}
