using System;
using System.Linq;
using Veldador.Game;
using Veldador.UI;
using Veldador.Workshop;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Prototype
{
    /// <summary>
    /// MonoBehaviour that draws the Settings entry button and dialog with IMGUI, and in Update
    /// handles open/close input and the key press for a binding being changed. Open state lives in
    /// the static IsOpen, so other code can read it or open the dialog without a reference to this
    /// component.
    /// </summary>
    public sealed class DesktopSettings : MonoBehaviour
    {
        /// <summary>
        /// Static, so the value is shared and persists beyond a single instance; OnDisable clears
        /// it so a disabled component does not leave it stuck open.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public static bool EntryButtonVisible => GameFlow.Current == null || GameFlow.BlocksWorld;
        /// <summary>
        /// Shrinks the entry button on small screens and never enlarges it: at 840×640 this is
        /// min(1, 0.8, 1) = 0.8.
        /// </summary>
        public static float EntryButtonScale => Mathf.Min(1f, Screen.width / 1050f, Screen.height / 640f);
        /// <summary>
        /// Screen-pixel rectangle of the button drawn in DrawSettings under a scale matrix; at
        /// scale 0.8 it is x = width − 171.2, y = 16, 152 × 48, matching the scaled GUI rect.
        /// </summary>
        public static Rect EntryButtonRect =>
            new Rect(Screen.width - 214f * EntryButtonScale, 20f * EntryButtonScale,
                190f * EntryButtonScale, 60f * EntryButtonScale);
        /// <summary>
        /// The mouse Y is flipped because Input System positions start at the bottom-left while GUI
        /// rectangles start at the top-left.
        /// </summary>
        public static bool PointerOverButton =>
            EntryButtonVisible && Mouse.current != null &&
            EntryButtonRect.Contains(new Vector2(Mouse.current.position.ReadValue().x,
                Screen.height - Mouse.current.position.ReadValue().y));
        /// <summary>
        /// Opens without clearing capture, unlike the toggles in Update and DrawSettings.
        /// </summary>
        public static void OpenFromHud() => IsOpen = true;
        private readonly DialogContentLayout layout = new DialogContentLayout();
        private readonly DeveloperQuestTestingPanel developer = new DeveloperQuestTestingPanel();
        private readonly GraphicsSettingsPanel graphics = new GraphicsSettingsPanel();
        private readonly TownInvitationsPanel invitations = new TownInvitationsPanel();
        private void Awake()
        {
            // Adds a ControllerDriver only when this GameObject lacks one, so a second driver is
            // never added.
            if (GetComponent<ControllerDriver>() == null)
                gameObject.AddComponent<ControllerDriver>();
        }
        private Vector2 settingsScroll;
        /// <summary>
        /// Index of the binding waiting for a key: −1 means none, 0 to Labels.Length − 1 is a
        /// MoveBinding, and higher values are a HudBinding plus Labels.Length (with nine labels, 9
        /// means HudBinding 0).
        /// </summary>
        private int capture = -1;
        private int tab;
        /// <summary>
        /// Message shown under the scrolling content; binding, preset and rejection outcomes
        /// overwrite it.
        /// </summary>
        private string status = "Changes are saved on this computer.";
        /// <summary>
        /// Indexed by the MoveBinding value, so its order must match that enum.
        /// </summary>
        private readonly static string[] Labels =
            { "Forward", "Backward", "Turn left", "Turn right",
              "Strafe left", "Strafe right", "Walk (hold)", "Jump / swim up", "Dive (hold)" };
        /// <summary>
        /// Indexed by the HudBinding integer value (see DrawBindings), not by position in
        /// ActionOrder.
        /// </summary>
        private readonly static string[] ActionLabels =
            {"Map", "Inventory", "Filet", "Stir Fry", "Hot Pot", "Character", "Journal", "Guard", "Knife", "Gem bag",
             "Spicy Filet", "Spicy Stir Fry", "Spicy Hot Pot"};
        /// <summary>
        /// Display order of the quick-access rows; it differs from the enum order used by
        /// ActionLabels.
        /// </summary>
        private readonly static HudBinding[] ActionOrder =
        {
            HudBinding.Map, HudBinding.Inventory, HudBinding.GemBag,
            HudBinding.StirFry, HudBinding.Filet, HudBinding.HotPot,
            HudBinding.SpicyStirFry, HudBinding.SpicyFilet, HudBinding.SpicyHotPot,
            HudBinding.Character, HudBinding.Journal, HudBinding.Knife, HudBinding.Guard
        };
        /// <summary>
        /// Input priority each frame is controller menu, controller cancel, Escape, then key
        /// capture; each earlier branch returns so one press is never handled twice.
        /// </summary>
        void Update()
        {
            var keyboard = Keyboard.current;
            // While the window is unfocused, nothing is toggled or captured.
            if (!Application.isFocused) return;
            if (ControllerInput.MenuPressed) { IsOpen = !IsOpen; capture = -1; return; }
            // Cancel returns even when the dialog is closed, so no keyboard handling runs that
            // frame.
            if (ControllerInput.Pressed(ControllerAction.Cancel)) { if (IsOpen) { IsOpen = false; capture = -1; } return; }
            if (keyboard == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                // When a gameplay window already used Escape this frame, Settings neither opens
                // nor closes.
                if (GameplayHotkeys.WindowEscapeFrame == Time.frameCount) return;
                // Escape during a capture cancels only the capture and keeps the dialog open.
                if (IsOpen && capture >= 0) { capture = -1; return; }
                IsOpen = !IsOpen; capture = -1; return;
            }
            if (!IsOpen || capture < 0) return;
            // A rejected key only sets status and continues, so another allowed key pressed in the
            // same frame can still be accepted; the first accepted key ends the capture.
            foreach (var key in keyboard.allKeys)
            {
                if (!key.wasPressedThisFrame || !ControlPreferences.Allowed(key.keyCode)) continue;
                if (capture >= Labels.Length)
                {
                    // A false result means the key belongs to movement; capture stays active so
                    // the player can press another key.
                    if (!ActionPreferences.Rebind((HudBinding)(capture - Labels.Length), key.keyCode)) { status = "That key is used by movement. Choose another key."; continue; }
                }
                else
                {
                    // Movement keys cannot take a key held by a HUD action; that action must be
                    // changed first.
                    if (ActionPreferences.Uses(key.keyCode)) { status = "That key is used by a HUD action. Change that action first."; continue; }
                    ControlPreferences.Rebind((MoveBinding)capture, key.keyCode);
                }
                capture = -1;
                status = "Binding saved. Conflicting keys swap places.";
                return;
            }
        }
        void OnDisable() { IsOpen = false; capture = -1; }
        void OnGUI()
        {
            // The diagnostics scope wraps the whole pass, including the depth restore.
            using (GraphicsPathDiagnostics.Gui("DesktopSettings", Event.current))
            {
                // A lower GUI.depth draws on top of other OnGUI components; the finally restores
                // the old depth even when drawing throws.
                int restore = GUI.depth; GUI.depth = -100;
                try { DrawSettings(); }
                finally { GUI.depth = restore; }
            }
        }
        private void DrawSettings()
        {
            using (DialogTheme.Use())
            {
            if (EntryButtonVisible)
            {
                // The button is drawn under its own scale, then the matrix is restored so the
                // dialog can apply a separate scale.
                var savedGui = GUI.matrix;
                float entryScale = EntryButtonScale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(entryScale, entryScale, 1f));
                // Dividing Screen.width by the scale puts the button 214 scaled units from the
                // right edge, which equals EntryButtonRect in pixels.
                if (GUI.Button(new Rect(Screen.width / entryScale - 214, 20, 190, 60), "Settings",
                               EntryStyle.Button))
                { IsOpen = !IsOpen; capture = -1; }
                GUI.matrix = savedGui;
            }
            if (!IsOpen) return;
            // Dialog scale fits a 1200×700 design: 1920×1080 gives 1, 1024×768 gives min(0.853,
            // 1.097) ≈ 0.853.
            float scale = Mathf.Min(1f, Mathf.Min(Screen.width / 1200f, Screen.height / 700f));
            var previousGuiMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Logical size under the matrix; at 1024 wide and scale 0.853 the layout sees about
            // 1200 units.
            float width = Screen.width / scale, height = Screen.height / scale;
            EnsureStyles();
            Rect box = layout.Fit(GameplayDialog.Left(width, height, 720, float.MaxValue), "Settings", false);
            // DrawBindings reads this to choose columns; a 720 box gives 660, enough for two
            // columns.
            contentWidth = box.width - 60;
            // action becomes true when the dialog asks to close; it is acted on only after the
            // frame's layout has finished.
            var action = GameplayDialog.Begin(box, "Settings", true, true);
            layout.BeginFixed();
            GUILayout.Label("A familiar feel, wherever the road takes you.", DialogTheme.Body);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            // Tab indices are not in visual order: 2 is the developer tab and 5 is the town tab.
            DrawTab("Controls", 0); DrawTab("Camera", 1); DrawTab("Graphics", 3); DrawTab("Audio", 4);
            var runtimeSession = GameFlow.Current?.session;
            // If developer testing is no longer allowed while tab 2 is selected, the selection
            // falls back to Controls so a hidden panel is not drawn.
            if (runtimeSession != null && runtimeSession.DeveloperTestingAllowed)
                DrawTab(runtimeSession.DeveloperTestingActive ? "Testing · ACTIVE" : "Developer", 2);
            else if (tab == 2) tab = 0;
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            // The Town tab sits on its own row and is reset the same way when unavailable.
            if (runtimeSession != null && runtimeSession.TownManagementAvailable)
            {
                GUILayout.BeginHorizontal(); DrawTab("Town", 5); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
            else if (tab == 5) tab = 0;
            GUILayout.Space(12);
            layout.EndFixed(0);
            layout.Begin(ref settingsScroll);
            // Any tab value not listed, including 2, falls through to the developer panel.
            if (tab == 0) DrawControls();
            else if (tab == 1) DrawCamera();
            else if (tab == 3) action |= graphics.Draw();
            else if (tab == 4) AudioSettingsPanel.Draw();
            else if (tab == 5) invitations.Draw(runtimeSession);
            else developer.Draw(runtimeSession);
            layout.End();
            layout.BeginFixed();
            GUILayout.Space(8);
            GUILayout.Label(status, DialogTheme.Small);
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GameFlow.Current != null && GameFlow.Current.Entered)
            {
                var flow = GameFlow.Current;
                // GUI.enabled is forced on before and after Quit so a state left by a panel cannot
                // grey out this button or the following Done button.
                GUI.enabled = true;
                if (GUILayout.Button(new GUIContent("Quit", "Return to the character screen"),
                                     DialogTheme.Tab, GUILayout.Width(80), GUILayout.Height(38)))
                { flow.ReturnToCharacterSelection(); action = true; }
                GUI.enabled = true;
            }
            GUILayout.FlexibleSpace();
            // Only Done applies pending graphics changes; closing by Escape, controller or the
            // dialog's own close does not call ApplyPending.
            if (GUILayout.Button("Done", doneStyle, GUILayout.Width(100), GUILayout.Height(38)))
            { graphics.ApplyPending(); action = true; }
            GUILayout.EndHorizontal();
            layout.EndFixed(1);
            DialogTheme.EndDialog();
            // The matrix is restored before IsOpen is cleared, so later GUI code draws unscaled.
            GUI.matrix = previousGuiMatrix;
            if (action) { IsOpen = false; capture = -1; }
            }
        }
        private void DrawControls()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Movement", DialogTheme.Heading);
            GUILayout.FlexibleSpace();
            // Each preset button is highlighted when the current movement keys match it.
            DrawPreset("WASD", false);
            DrawPreset("EDSF", true);
            GUILayout.EndHorizontal();
            DrawBindings(false);
            GUILayout.Space(8);
            GUILayout.Label("Run by default. Hold the Walk key to walk. Select a key to change it.",
                            DialogTheme.Body);
            GUILayout.Label("Press Jump on land; hold it to swim up in deep water. Use Dive to descend. Release to hold " +
                            "depth. Breathing is unlimited.", DialogTheme.Small);
            GUILayout.Space(18);
            GUILayout.Label("Quick access", DialogTheme.Heading);
            DrawBindings(true);
            GUILayout.Label("Enter: type in town chat. Escape: close windows; otherwise open Settings.", DialogTheme.Small);
            GUILayout.Space(18); ControllerSettingsPanel.Draw(); WindowsUpdates.DrawControls();
        }
        private void DrawCamera()
        {
            GUILayout.Label("Your view of Veldador", DialogTheme.Heading);
            NameplatePreferences.Draw(); GUILayout.Space(8);
            DrawFraming();
            GUILayout.Label("Camera sensitivity");
            // Sensitivity ranges from 0.15 to 1.5 and smoothing from 0 to 0.2; preferences are
            // written only when a slider actually moved.
            float sensitivity = GUILayout.HorizontalSlider(ControlPreferences.Sensitivity, 0.15f, 1.5f);
            GUILayout.Label("Camera smoothing");
            float smoothing = GUILayout.HorizontalSlider(ControlPreferences.Smoothing, 0, 0.2f);
            if (!Mathf.Approximately(sensitivity, ControlPreferences.Sensitivity) ||
                !Mathf.Approximately(smoothing, ControlPreferences.Smoothing))
                ControlPreferences.Camera(sensitivity, smoothing);
            GUILayout.Space(12);
            GUILayout.Label("Left-drag: look around. Right-drag: steer while moving.\nBoth mouse buttons: move forward and steer. Wheel: zoom.\nWalk through doorways. Click nearby objects to interact.\nRoofs stay on; the camera collides with walls and ceilings.");
        }
        private void DrawTab(string title, int index)
        {
            // Clicking the current tab does nothing; switching cancels any capture and scrolls
            // back to the top.
            if (GUILayout.Button(title, tab == index ? DialogTheme.Primary : DialogTheme.Tab, GUILayout.Width(110), GUILayout.Height(36)) && tab != index)
            { tab = index; capture = -1; settingsScroll = Vector2.zero; }
        }
        private void DrawPreset(string title, bool edsf)
        {
            var keys = ControlPreferences.Preset(edsf);
            bool active = true;
            // Presets are compared position by position, so the preset array must follow
            // MoveBinding order.
            for (int i = 0; i < keys.Length; i++) active &= ControlPreferences.Get((MoveBinding)i) == keys[i];
            if (GUILayout.Button(title, active ? DialogTheme.Primary : DialogTheme.Tab, GUILayout.Width(84), GUILayout.Height(30)))
            { ControlPreferences.ApplyPreset(edsf); capture = -1; status = title + " movement preset saved."; }
        }
        private void DrawBindings(bool actions)
        {
            int count = actions ? ActionOrder.Length : Labels.Length;
            // Two columns need at least 500 units: 660 gives (660 − 20) / 2 = 320 per column,
            // while 480 gives one column of 480.
            int columns = contentWidth >= 500 ? 2 : 1;
            float columnWidth = (contentWidth - (columns - 1) * 20) / columns;
            for (int first = 0; first < count; first += columns)
            {
                GUILayout.BeginHorizontal();
                for (int c = 0; c < columns && first + c < count; c++)
                {
                    if (c > 0) GUILayout.Space(20);
                    int i = first + c;
                    // For quick-access rows this is the HudBinding value taken from ActionOrder;
                    // for movement rows it is the row index.
                    int action = actions ? (int)ActionOrder[i] : i;
                    // Encodes the row into the same capture numbering that Update decodes.
                    int capturer = actions ? Labels.Length + action : action;
                    string label = actions ? ActionLabels[action] : Labels[action];
                    // Movement key names are shortened only for the two Shift keys.
                    string key = actions ? ActionPreferences.Label((HudBinding)action) : ControlPreferences.Get((MoveBinding)action).ToString().Replace("LeftShift", "L Shift").Replace("RightShift", "R Shift");
                    GUILayout.BeginHorizontal(GUILayout.Width(columnWidth));
                    GUILayout.Label(label, bindingLabel, GUILayout.ExpandWidth(true), GUILayout.Height(36));
                    // While this row is capturing, the button shows a prompt and its tooltip says
                    // Escape cancels.
                    if (GUILayout.Button(new GUIContent(capture == capturer ? "Press key…" : key, capture == capturer ? "Escape cancels" : "Change " + label), keyStyle, GUILayout.Width(94), GUILayout.Height(30)))
                    { capture = capturer; status = "Press a key for " + label + ". Escape cancels."; }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
        }
        private void EnsureStyles()
        {
            // Styles are rebuilt when any is missing, when DialogTheme.Primary is a different
            // instance, or when the texture has been destroyed.
            if (doneStyle != null && bindingLabel != null && keyStyle != null && styleTheme == DialogTheme.Primary &&
                doneStyle.normal.background != null) return;
            // The old rounded texture is destroyed before a new one is created, so rebuilds do not
            // accumulate textures.
            if (doneBackground != null) Destroy(doneBackground);
            styleTheme = DialogTheme.Primary;
            doneStyle = new GUIStyle(DialogTheme.Primary);
            doneBackground = DialogTextures.Rounded(DialogTheme.Gold, DialogTheme.Gold, 6f);
            doneStyle.normal.background = doneBackground;
            doneStyle.normal.textColor = DialogTheme.Base;
            bindingLabel = new GUIStyle(DialogTheme.Body) { alignment = TextAnchor.MiddleLeft };
            bindingLabel.normal.textColor = DialogTheme.Text;
            keyStyle = new GUIStyle(DialogTheme.Tab) { fontSize = 12, padding = new RectOffset(6, 6, 4, 4) };
        }
        /// <summary>
        /// Releases the runtime texture created by EnsureStyles.
        /// </summary>
        void OnDestroy() { if (doneBackground != null) Destroy(doneBackground); }
        private float contentWidth;
        /// <summary>
        /// styleTheme holds the Primary style instance the cached styles were built from, so a
        /// theme change triggers a rebuild.
        /// </summary>
        [NonSerialized] private GUIStyle doneStyle, bindingLabel, keyStyle, styleTheme;
        [NonSerialized] private Texture2D doneBackground;
        private static void DrawFraming()
        {
            GUILayout.Label($"Camera distance: {CameraFraming.Distance:F1} m");
            // The distance slider's upper end is the current maximum zoom-out, so with a maximum
            // of 20 the range is 0.35 to 20.
            float distance = GUILayout.HorizontalSlider(CameraFraming.Distance, 0.35f,
                                                        CameraFraming.Maximum);
            GUILayout.Label($"Maximum zoom-out: {CameraFraming.Maximum:F0} m");
            float maximum = GUILayout.HorizontalSlider(CameraFraming.Maximum, 8f, 40f);
            GUILayout.Label($"Field of view (horizontal): {CameraFraming.HorizontalFov:F0}°");
            float fov = GUILayout.HorizontalSlider(CameraFraming.HorizontalFov, 65f, 110f);
            GUILayout.Label($"Camera pitch: {CameraFraming.Pitch:F0}°");
            float pitch = GUILayout.HorizontalSlider(CameraFraming.Pitch, -8f, 66f);
            bool follow = GUILayout.Toggle(CameraFraming.AutoFollow,
                (CameraFraming.AutoFollow ? "On · " : "Off · ") +
                "Automatically follow behind while moving");
            // Exact comparisons mean CameraFraming.Set runs only on frames where a control
            // changed.
            if (distance != CameraFraming.Distance || maximum != CameraFraming.Maximum ||
                fov != CameraFraming.HorizontalFov || pitch != CameraFraming.Pitch ||
                follow != CameraFraming.AutoFollow)
                CameraFraming.Set(distance, maximum, fov, pitch, follow);
            if (GUILayout.Button("Reset camera framing"))
                CameraFraming.Reset();
            GUILayout.Space(12);
        }
    }
    /// <summary>
    /// Keeps the search text, selected quest id, level text and acknowledgement between frames; it
    /// has no Unity lifecycle and is drawn by DesktopSettings.
    /// </summary>
    public sealed class DeveloperQuestTestingPanel
    {
        private bool acknowledge;
        private string search = "";
        private string selected = "";
        private string level = "";
        public void Draw(WorkshopSession session)
        {
            if (session == null || !session.DeveloperTestingAllowed)
                return;
            GUILayout.Label("Developer quest testing", DialogTheme.Heading);
            GUILayout.Label(session.DeveloperTestingActive
                ? "TEST MODE ACTIVE — your original Keeper is saved on the server."
                : "Test in this town using your current Keeper. Your original state is saved before preparation.",
                DialogTheme.Body);
            GUILayout.Label("Shared town changes and encounters remain real. Personal restore cannot undo them.",
                DialogTheme.Body);
            // The action buttons below are disabled while the session is working or blocked.
            GUI.enabled = !session.IsWorking && !session.Blocked;
            if (GUILayout.Button("Create reveal quest test Keeper", DialogTheme.Tab))
                session.CreateRevealKeeper();
            GUILayout.Label("Creates a separate level-15 Reveal Quest Test at the Manor, with the bat and both decisions unanswered. Needs one free Keeper slot.",
                DialogTheme.Small);
            if (GUILayout.Button("Create vampire & lycan resurrection test Keepers", DialogTheme.Tab))
                session.CreateResurrectionKeepers();
            GUILayout.Label("Creates two separate level-16 Keepers in your own town, with saved factions and test supplies. Existing Keepers are unchanged.",
                DialogTheme.Small);
            // Reads the active test's quest id from the session's quest JSON; any missing step
            // yields an empty string.
            string questId = (string)session.Quests?["developerTesting"]?["questId"] ?? "";
            if (session.DeveloperTestingActive && questId == "veldador-keepsake-the-gift")
            {
                if (GUILayout.Button("Restart reveal to test another outcome", DialogTheme.Tab))
                    session.RunDeveloperTest("veldador-keepsake-the-gift", 15);
                GUILayout.Label("Resets this test to before the reveal, with the bat and no allegiance. Return to the Manor to begin again.",
                    DialogTheme.Small);
            }
            if (session.DeveloperTestingActive && (questId == "resurrection-vampire" || questId == "resurrection-lycan"))
            {
                GUILayout.Label("Move away from the stone, then test defeat. The server chooses the resurrection spot using this Keeper’s faction and death area.",
                    DialogTheme.Small);
                if (GUILayout.Button("Defeat this test Keeper & test resurrection", DialogTheme.Tab))
                    session.RunDeveloperTest("", 16, false, true);
            }
            if (session.DeveloperTestingActive && GUILayout.Button("Finish test & restore original Keeper", DialogTheme.Tab))
                session.RunDeveloperTest("", 1, true);
            if (GUILayout.Button("Load / refresh published quests", DialogTheme.Tab)) session.LoadDeveloperTests();
            // Re-enabled so the search field and quest list stay usable while the session is busy.
            GUI.enabled = true;
            search = GUILayout.TextField(search);
            // Case-insensitive match on "title id" (an empty search matches every quest), sorted
            // by level with a missing level counted as 1, then by title.
            var quests = session.DeveloperTestQuests.OfType<Newtonsoft.Json.Linq.JObject>().Where(q =>
                (((string)q["title"]) + " " + ((string)q["id"])).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(q => (int?)q["level"] ?? 1).ThenBy(q => (string)q["title"]).ToArray();
            // The selected quest is looked up in the full list, so it stays shown even when the
            // search hides it.
            var target = session.DeveloperTestQuests.OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault(q => (string)q["id"] == selected);
            if (target != null)
            {
                GUILayout.Label((string)target["title"], DialogTheme.Heading);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Test level (minimum " + target["level"] + ")", DialogTheme.Body);
                // The level field accepts at most two characters.
                level = GUILayout.TextField(level, 2, GUILayout.Width(60));
                GUILayout.EndHorizontal();
                GUILayout.Label("Prepares prerequisite completion, materials, food and plain armor at this level. Starts this quest from its beginning and tracks it. Other unfinished quests are held in the snapshot. Quest objectives, choices, travel and combat still use the normal rules.", DialogTheme.Body);
                GUILayout.Label("Prerequisites are simulated without selecting their story branches. Test the full chain separately to verify progression and branch continuity.", DialogTheme.Small);
                acknowledge = GUILayout.Toggle(acknowledge, "I understand shared world changes are not restored.");
                // Prepare is enabled only for a parsed level between the quest's minimum (1 if
                // absent) and 60, with the acknowledgement ticked and the session idle; a minimum
                // of 12 with "9" stays disabled.
                GUI.enabled = int.TryParse(level, out int chosen) && chosen >= ((int?)target["level"] ?? 1) && chosen <= 60 && acknowledge && !session.IsWorking && !session.Blocked;
                if (GUILayout.Button(session.DeveloperTestingActive ? "Prepare / restart this quest" : "Save original & prepare quest", DialogTheme.Tab))
                    session.RunDeveloperTest(selected, chosen);
                GUI.enabled = true;
            }
            GUILayout.Label(session.Status, DialogTheme.Small);
            GUILayout.Space(12);
            GUILayout.Label(quests.Length + " matching quests", DialogTheme.Small);
            foreach (var q in quests)
            {
                // Selecting a quest copies its minimum level into the level field, so the default
                // choice always passes the minimum check.
                if (GUILayout.Button("Level " + q["level"] + " · " + q["title"], (string)q["id"] == selected
                    ? DialogTheme.Primary : DialogTheme.Tab))
                { selected = (string)q["id"]; level = q["level"].ToString(); }
            }
        }
    }
}
