/*
 * Runs the workshop's on-screen station window and its sign-in view. Open binds a station and
 * records the keeper identity. Each GUI pass, OnGUI closes the station if that identity has
 * changed, scales the window, and draws one of three views: the account view, the occult window,
 * or the workbench. The workbench shows the learning flow until the station's phase reaches 3, and
 * tabbed repairs, recipes and station extras after that. Awake creates the bench, learning,
 * leather, socket and occult helpers, which draw through this panel.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Veldador.Prototype;
using Veldador.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.UI;

namespace Veldador.Workshop
{
    public sealed class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// These are set from DialogTheme at the start of each OnGUI pass, so they are null until
        /// the first GUI event.
        /// </summary>
        public static GUIStyle Heading { get; private set; }
        public static GUIStyle Paragraph { get; private set; }
        public static GUIStyle Small { get; private set; }
        public WorkshopSession session;
        public WorkshopMouse mouse;
        public string Station => target ? target.station : "";
        /// <summary>
        /// Practice phase for each station, used for Phase while the session is offline.
        /// </summary>
        public readonly Dictionary<string,int> practice = new Dictionary<string,int>();
        float workAnimationUntil;
        /// <summary>
        /// True for 0.15 seconds after ShowWorkAnimation, and only while a station is open, the
        /// account view is closed and the session is not blocked.
        /// </summary>
        public bool IsWorking
        {
            get { return target && !accountOpen && !session.Blocked && Time.unscaledTime < workAnimationUntil; }
        }
        public void ShowWorkAnimation() { workAnimationUntil = Time.unscaledTime + .15f; }

        public JObject Catalog { get; private set; }
        WorkshopTarget target;
        bool accountOpen;
        int tab;
        Vector2 scroll;
        Rect window;
        float scale;
        WorkshopBench bench;
        WorkshopLeather leather;
        WorkshopSockets sockets;
        WorkshopOccult occult;
        WorkshopLearning learning;
        string openedKeeper;
        bool showLearning;
        string username="", password="";
        readonly ControllerDialogFocus controller = new ControllerDialogFocus();
        public bool IsOpen => target!=null || accountOpen;

        void Update()
        {
            // Controller cancel closes an open station. While the account view is open, controller
            // input is not polled here.
            if (!target || accountOpen) return;
            if (ControllerInput.CancelPressed) { Close(); return; }
            controller.Poll();
        }

        /// <summary>
        /// Combines endpoint, account id, town and slot. OnGUI closes an open station when this
        /// differs from the value captured in Open.
        /// </summary>
        internal string KeeperIdentity => session.endpoint + ":" + (string)session.Account?["id"] + ":" + session.SelectedTownId + ":" + session.SelectedSlot;
        internal bool LearningVisible => showLearning;

        public bool PointerOverUi
        {
            get {
                if (Mouse.current==null) return false;
                // Mouse.current measures from the bottom-left and GUI rects from the top-left, so
                // y is flipped. The top bar counts only when there is no GameFlow. The window test
                // divides by scale, floored at 0.01; at scale 2, pointer (400,300) is tested as
                // (200,150).
                Vector2 pointer=Mouse.current.position.ReadValue(); pointer.y=Screen.height-pointer.y;
                return (GameFlow.Current==null && pointer.y<76*scale) || (IsOpen && window.Contains(pointer/Mathf.Max(scale,.01f)));
            }
        }

        void Awake()
        {
            Catalog = JObject.Parse(Resources.Load<TextAsset>("Workshop/activity-catalog").text);
            bench = new WorkshopBench(this); learning=new WorkshopLearning(this); leather = new WorkshopLeather(this); sockets = new WorkshopSockets(this); occult = new WorkshopOccult(this);
            OccultBenchBinding.Attach(gameObject.scene);
        }

        public void Close()
        {
            // The typed password is dropped on every close, including the one from OnDisable.
            controller.Reset(); learning?.Cancel(); target = null; accountOpen = false; password = "";
        }
        void OnDisable() => Close();

        public void Open(WorkshopTarget station)
        {
            // Nothing opens when RequireHuman returns true.
            if (KeeperTravelForm.RequireHuman()) return;
            controller.Reset();
            target = station;
            accountOpen = false; scroll = Vector2.zero;
            if (Station=="occult") occult.Open();
            // The occult station starts on tab 3 and the others on 0. showLearning starts true
            // until the station's phase reaches 3.
            tab = Station == "occult" ? 3 : 0; openedKeeper=KeeperIdentity; showLearning=Phase<3;
            learning.Open();
        }

        /// <summary>
        /// Online, the phase comes from the saved state. Offline, it comes from practice and
        /// defaults to 0.
        /// </summary>
        public int Phase => session.Online
            ? WorkshopLearningFlow.Phase(session.State, Station)
            : practice.TryGetValue(Station, out int phase) ? phase : 0;
        /// <summary>
        /// Keys combine station, session generation and phase, so a key changes when any of these
        /// changes.
        /// </summary>
        public string Identity(string key)
            => Station + ":" + session.Generation + ":" + Phase + ":" + key;

        void OnGUI()
        {
            using (var paintScope=GraphicsPathDiagnostics.Gui("WorkshopPanel", Event.current))
            {
            if (GameFlow.BlocksWorld || DesktopSettings.IsOpen) return;
            using (DialogTheme.Use()) using (new ShardTooltip.Overlay()) {
            Heading = DialogTheme.Heading;
            Paragraph = DialogTheme.Body;
            Small = DialogTheme.Small;

            // Switching endpoint, account, town or slot while a station is open closes it.
            if (target && openedKeeper!=KeeperIdentity) Close();
            // showLearning changes only on Layout, so Layout and Repaint draw the same controls.
            // Once shown, it stays while learning works or the session is busy or blocked. When it
            // turns off, scroll resets for the tab view.
            if(Event.current.type==EventType.Layout && target){ bool wasShowingLearning=showLearning; showLearning=Phase<3||learning.Working||((session.IsWorking||session.Blocked)&&showLearning); if(wasShowingLearning&&!showLearning) scroll=Vector2.zero; }
            var richOccult=!accountOpen&&Station=="occult"&&!showLearning;
            // Width is 900 while learning, 1140 on the mechanical station's tab 3, and 1000
            // otherwise. Height is capped at 550 only while learning, and the rich occult view
            // adds its required height.
            window = WorkshopChrome.Window(Screen.width, Screen.height, showLearning ? 900 : Station=="mechanical"&&tab==3?1140:1000, showLearning ? 550 : float.MaxValue, out scale, richOccult ? occult.RequiredHeight(tab) : 0);
            // From here on, rects are in unscaled units; width and height are the screen size
            // divided by scale.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float width = Screen.width / scale, height = Screen.height / scale;

            // The top bar appears only when no GameFlow is current. Its button switches to the
            // account view and drops the station.
            if (GameFlow.Current == null) {
                GUI.Box(new Rect(8, 8, width - 16, 62), "");
                GUI.Label(new Rect(20, 14, width - 240, 26), "Keepers Workshop · Click nearby objects to interact", Paragraph);
                GUI.Label(new Rect(20, 43, width - 240, 24), mouse.message, Paragraph);
                if (WorkshopControllerGui.Button(new Rect(width - 226, 20, 198, 36), session.Online ? "Keeper / server save" : "Sign in / local practice", null)) {
                    accountOpen = true; target = null; scroll = Vector2.zero;
                }
            }

            if (!IsOpen) return;
            // Controller focus is scoped by station, tab and learning state. The account view
            // passes null, which a using statement accepts.
            using (target ? controller.Begin(Station + ":" + tab + ":" + showLearning, session.State) : null)
            {
            // The occult window draws its own frame, guard and close button, so everything below
            // is skipped for it.
            if (richOccult) { if (occult.DrawWindow(window, ref tab, ref scroll, bench)) Close(); return; }
            if (accountOpen)
            {
                // The account dialog sits on the left, 620 wide and two thirds of the screen
                // height.
                window = GameplayDialog.Left(width, height, 620, height * 2 / 3);
                bool close=GameplayDialog.Begin(window, "Your Keeper", true, true);
                using (var scope = new GUILayout.ScrollViewScope(scroll)) { scroll = scope.scrollPosition; DrawAccount(); }
                DialogTheme.EndDialog();
                if (close) Close();
                return;
            }
            PopupHeader.Frame(window);
            bool enabled = GUI.enabled;
            try
            {
                using (new GUI.GroupScope(window))
                    DrawWorkbench();
            }
            catch (Exception error) when (!(error is ExitGUIException))
            {
                // ExitGUIException is left to Unity; any other error is logged and a notice
                // replaces the workbench.
                Debug.LogException(error);
                GUI.Label(new Rect(window.x+20, window.y+130, window.width-40, 60), "This workbench could not display its data. Close it and try again.", Paragraph);
            }
            finally { GUI.enabled = enabled; }
            // The close button is drawn after the guarded block, so it still appears when the
            // workbench throws.
            if (WorkshopChrome.Close(window)) Close();
            }
            }
            }
        }

        void DrawWorkbench()
        {
            WorkshopChrome.Header(window.width, this, showLearning);

            Rect viewport = WorkshopChrome.Content(window);
            // A blocked session shows its status, a reload button disabled during a request, and a
            // close button. GUI.enabled is set back to true so the close button stays clickable.
            if (session.Blocked) {
                using (new GUILayout.AreaScope(new Rect(16, 130, window.width - 32, window.height - 146))) {
                    GUILayout.Label(session.Status, Paragraph);
                    GUI.enabled = !session.IsWorking;
                    if (WorkshopControllerGui.LayoutButton("Reload server save")) session.Reload();
                    GUI.enabled = true;
                    if (WorkshopControllerGui.LayoutButton("Close workbench")) Close();
                }
                return;
            }

            // The &= keeps any disable already set by the caller.
            GUI.enabled &= !session.IsWorking && !learning.Working;
            if (showLearning) {
                // The progress strip shows step one pending below phase 2 and ticked after it.
                MooncraftTheme.Text(new Rect(20, 137, window.width - 40, 30), Phase < 2 ? "01 · Know your tools     02 · Practice     03 · Learned" : "✓ Tools inspected     02 · Practice     03 · Learned", 14, DialogTheme.Gold, false, false, TextAnchor.UpperLeft);
                learning.Draw(viewport, ref scroll);
            } else {
                // Mechanical and restoration stations get a third tab keyed 3. Other stations have
                // only keys 0 and 2.
                string[] extra = Station=="mechanical" ? TailoringTabs : Station=="restoration" ? RestorationTabs : RegularTabs;
                int[] extraKeys=extra==RegularTabs ? RegularKeys : ExtraKeys;
                WorkshopChrome.Tabs(window.width, extra, extraKeys, ref tab, ref scroll);
                using (new GUILayout.AreaScope(viewport)) {
                    // Tab 2 draws recipes. Tab 3 draws sockets on the mechanical station and
                    // leatherwork otherwise.
                    if (tab == 0) bench.Repairs(viewport.width);
                    else {
                        int overscroll=QuestControllerActions.Position;
                        using (var scope = new GUILayout.ScrollViewScope(scroll)) {
                            scroll = scope.scrollPosition;
                            if (tab==2) bench.Recipes(null);
                            else if (Station=="mechanical") sockets.Draw();
                            else leather.Draw();
                        }
                        QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, overscroll);
                    }
                }
            }
            ShardTooltip.Restrict(viewport);
        }

        void DrawAccount()
        {
            // The view depends on session state: a sign-in form with no account, town choice when
            // required, a list of existing keeper slots when offline, and info with reload when
            // online. Disconnect is offered in every case.
            if ((JObject)session.Account == null) {
                GUILayout.Label("Sign in with the same account used in the browser.", Paragraph);
                GUILayout.Label("Email or username");
                username = GUILayout.TextField(username);
                GUILayout.Label("Password");
                password = GUILayout.PasswordField(password, '●');
                // The password is cleared right after it is handed to Login.
                if (WorkshopControllerGui.LayoutButton("Sign in", GUILayout.Height(34))) { session.Login(username, password); password=""; }
            } else if (session.ChoosingTown) {
                GUILayout.Label("Choose your town before choosing a Keeper.", Paragraph);
                foreach (JObject town in session.Towns)
                    if (WorkshopControllerGui.LayoutButton((string)town["name"] + ((bool?)town["owner"]==true ? " · My town" : " · Joined town")))
                        session.SelectTown((string)town["id"]);
            } else if (!session.Online) {
                foreach (JToken row in session.Characters)
                    if ((bool?)row["exists"]==true && WorkshopControllerGui.LayoutButton($"Continue {row["name"]} · {row["slot"]} · Level {row["level"]}", GUILayout.Height(34)))
                        session.Select((string)row["slot"], false);
            } else {
                GUILayout.Label("The server owns your materials, craft skills, repairs and recipe stages. Completed actions use the existing browser save. Use one active game session at a time.", Paragraph);
                if (WorkshopControllerGui.LayoutButton("Reload latest server save")) session.Reload();
            }
            if (WorkshopControllerGui.LayoutButton("Disconnect locally / practice without saving")) { session.Disconnect(); password=""; }
        }

        public void Command(string name, JObject extra = null)
        {
            // station and command are written last, so they override the same keys in extra. The
            // session's reply is not used here.
            JObject payload = extra ?? new JObject();
            payload["station"] = Station; payload["command"] = name;
            session.Command(payload, "workshop-command");
        }
        static readonly string[] RegularTabs = {"Quest repairs","Recipes"};
        static readonly string[] TailoringTabs = {"Quest repairs","Recipes","Socket Armor"};
        static readonly string[] RestorationTabs = {"Quest repairs","Recipes","Leatherworking"};
        /// <summary>
        /// RegularKeys pair with RegularTabs and ExtraKeys with the two three-tab arrays; each
        /// label's index picks its key.
        /// </summary>
        static readonly int[] RegularKeys = {0,2}, ExtraKeys={0,2,3};
    }
}
