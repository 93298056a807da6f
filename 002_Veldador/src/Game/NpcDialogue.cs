/*
 * Runs the conversation panel for one nearby NPC. It opens the panel for an actor and syncs that
 * NPC's quest state from the session. It lists the NPC's quests by category and status, and sends
 * accept, restart and advance commands back through the session. Update closes the panel on
 * leaving range, an identity change or another surface opening; otherwise it drives gamepad
 * navigation and a periodic hold refresh. OnGUI draws either an open shop or the quest list with
 * an inline details drawer. Async work captures the speaker and identity before awaiting and drops
 * its result if either changed, and Close bumps refreshVersion before releasing the NPC's hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.UI;
using Veldador.Prototype;
using Veldador.Workshop;
namespace Veldador.Game {
public sealed class NpcDialogue : MonoBehaviour {
    readonly LycanCoatChoice lycanCoat=new LycanCoatChoice();
    readonly QuestControllerActions questActions=new QuestControllerActions();
    readonly NpcQuestNavigation questNavigation=new NpcQuestNavigation();
    /// <summary>
    /// Cached, ordered rows for the current quests object; rebuilt only when the session's Quests
    /// reference changes.
    /// </summary>
    readonly List<NpcQuestEntries.Entry> controllerEntries=new List<NpcQuestEntries.Entry>();
    readonly QuestControllerActions serviceActions=new QuestControllerActions();
    readonly QuestDrawer drawer=new QuestDrawer();
    readonly QuestDetailsPresentation details=new QuestDetailsPresentation();
    readonly JournalAbandon abandon=new JournalAbandon();
    readonly DialogContentLayout layout=new DialogContentLayout();
    string actionStatus="";
    /// <summary>
    /// Quests object controllerEntries was built from, compared by reference.
    /// </summary>
    JObject controllerCatalog;
    /// <summary>
    /// Catalog that questNavigation was last reconciled against, so Reconcile runs once per new
    /// catalog.
    /// </summary>
    JObject navigationCatalog;
    bool controllerInitialized;
    bool revealControllerRow;
    Rect focusedRow;
    /// <summary>
    /// Frame of the last navigation reset; controller input is ignored on that frame so the press
    /// that opened the panel is not also handled as a dialogue action.
    /// </summary>
    int openedFrame;
    bool serviceFocus;
    /// <summary>
    /// Instance most recently initialized; the static IsOpen and ActiveActor read it.
    /// </summary>
    static NpcDialogue current;
    TownNpcs world;
    NpcActor actor;
    bool loading;
    bool synchronized;
    bool submitting;
    /// <summary>
    /// Incremented by each Refresh and by Close; a Refresh whose captured version no longer matches
    /// discards its result.
    /// </summary>
    int refreshVersion;
    float renewAt;
    /// <summary>
    /// CurrentIdentity captured at Open; any later mismatch closes the panel or voids pending
    /// results.
    /// </summary>
    string identity;
    Vector2 scroll;
    HudSnapshot materials;
    SilasTrade trade;
    GardenerTrade gardener;
    ButcherTrade butcher;
    /// <summary>
    /// Offers show only an accept or re-accept button; a non-empty blocker or a step without a
    /// conversation action shows nothing; otherwise each choice becomes a button, or a single
    /// advance button is shown.
    /// </summary>
    void DrawActions(NpcQuestEntries.Entry chosen){
        var entry = chosen.Step;
        // ANDs with the caller's state so a footer already disabled stays disabled.
        GUI.enabled = GUI.enabled && CanAct;
        var blocker = (string)entry["blocker"];
        if(chosen.Offer){
            if(QuestPanelStyle.Action(chosen.Restart ? "Accept again" : "Accept quest",DialogTheme.Primary)) Submit(chosen,chosen.Restart ? "restart" : "accept");
            return;
        }
        if(!string.IsNullOrEmpty(blocker))return;
        if(!NpcQuestEntries.ConversationAction(entry))return;
        var choices=entry["choices"] as JArray;
        // Without choices the single button reads "Complete quest" when ending is true, else the
        // step's action text, falling back to "Continue".
        if(choices!=null && choices.Count>0){
            foreach(JObject choice in choices)if(QuestPanelStyle.Action((string)choice["text"],DialogTheme.Primary))Submit(chosen,"advance",(string)choice["id"]);
        }else if(QuestPanelStyle.Action((bool?)entry["ending"]==true ? "Complete quest" : (string)entry["action"]??"Continue",DialogTheme.Primary))Submit(chosen,"advance");
    }
    /// <summary>
    /// Sends one quest command built by lycanCoat.Command. The owner and speaker are captured
    /// first, and the result is ignored if the component was destroyed or the actor or identity
    /// changed during the await. Only a non-null result for accept or restart triggers
    /// AfterAcceptance, and submitting is cleared in finally even if the command throws.
    /// </summary>
    async Task Submit(NpcQuestEntries.Entry entry,string command,string choice=""){
        var session=world.Flow.session;
        if(!CanAct)return;
        submitting=true;actionStatus="";
        var owner=identity;var speaker=actor;
        try{
            var data=await session.Command(lycanCoat.Command(entry,command,choice),"quest-command");
            if(this==null||actor!=speaker||identity!=owner||CurrentIdentity!=owner)return;
            actionStatus=session.Status;
            if(data!=null && (command=="accept" || command=="restart"))AfterAcceptance(entry.Key);
        }finally{submitting=false;}
    }
    /// <summary>
    /// Closes the panel unless NpcQuestCommand.KeepOpen says to stay; when staying, the drawer is
    /// reset if the accepted key is no longer an unlocked entry of this NPC.
    /// </summary>
    void AfterAcceptance(string acceptedKey){
        var quests=world.Flow.session.Quests;
        if(!NpcQuestCommand.KeepOpen(quests,actor.QuestId,acceptedKey)){Close();return;}
        if(!NpcQuestEntries.For(quests,actor.QuestId).Any(e=>!e.Locked&&e.Key==acceptedKey))drawer.Reset();
    }
    /// <summary>
    /// Accepts every distinct offered chain one command at a time. Chain keys are fixed up front,
    /// but each entry is looked up again before sending because the catalog can change after every
    /// command. Example: 3 offers where the second command returns null gives "Accepted 1 of 3
    /// quests. " plus the session status, and the loop stops.
    /// </summary>
    async Task AcceptAll(){
        var session=world.Flow.session;
        if(!CanAct)return;
        var speaker=actor;var owner=CurrentIdentity;
        var ids=NpcQuestEntries.For(session.Quests,speaker.QuestId).Where(e=>e.Offer).Select(e=>JournalEntries.Key(e.Chain)).Distinct().ToArray();
        submitting=true;int accepted=0;actionStatus="Accepting available quests…";
        try{
            foreach(var id in ids){
                // Breaking rather than returning still writes the summary below, for example after
                // walking out of range mid-loop.
                if(this==null||actor!=speaker||CurrentIdentity!=owner||!world.Flow.Entered||!speaker.InRange(world.Flow.player.transform.position)||session.IsWorking||session.Blocked)break;
                var entry=NpcQuestEntries.For(session.Quests,speaker.QuestId).FirstOrDefault(e=>e.Offer&&JournalEntries.Key(e.Chain)==id);
                if(entry==null)continue;
                var data=await session.Command(NpcQuestCommand.Create(entry,entry.Restart?"restart":"accept"),"quest-command");
                if(this==null||actor!=speaker||CurrentIdentity!=owner)return;
                if(data==null){actionStatus=$"Accepted {accepted} of {ids.Length} quests. "+session.Status;return;}
                accepted++;
            }
            if(this!=null&&actor==speaker&&CurrentIdentity==owner){
                actionStatus=$"Accepted {accepted} of {ids.Length} quests.";
                var visible=NpcQuestEntries.For(session.Quests,speaker.QuestId);
                // If anything was accepted but no unlocked, non-offer step with an unblocked
                // conversation action remains, AfterAcceptance(null) decides whether the panel
                // stays open.
                bool actionable=visible.Any(e=>!e.Locked&&!e.Offer&&NpcQuestEntries.ConversationAction(e.Step)&&string.IsNullOrEmpty((string)e.Step["blocker"]));
                if(accepted>0&&!actionable)AfterAcceptance(null);
            }
        }finally{submitting=false;}
    }
    public static bool IsOpen=>current!=null&&current.actor!=null;
    public static bool ControllerNavigationOpen=>IsOpen;
    public static NpcActor ActiveActor=>current==null?null:current.actor;
    /// <summary>
    /// Order per category in QuestPriority.Categories is unlocked in-progress rows, then unlocked
    /// offers; all locked rows go last. Example: category A with in-progress x and offer y,
    /// category B with offer z, and locked w gives [x, y, z, w]. Unlocked entries whose category is
    /// not listed are left out.
    /// </summary>
    List<NpcQuestEntries.Entry> ControllerEntries(){
        var catalog=world.Flow.session.Quests;
        if(controllerCatalog==catalog)return controllerEntries;
        controllerCatalog=catalog;
        controllerEntries.Clear();
        var visible=NpcQuestEntries.For(catalog,actor.QuestId);
        foreach(var category in QuestPriority.Categories){
            var group=visible.Where(e=>!e.Locked&&QuestMarkerStyle.Category(e.Chain)==category);
            controllerEntries.AddRange(group.Where(e=>!e.Offer));
            controllerEntries.AddRange(group.Where(e=>e.Offer));
        }
        controllerEntries.AddRange(visible.Where(e=>e.Locked));
        return controllerEntries;
    }
    /// <summary>
    /// Clears caches and focus so the next tick rebuilds entries and re-runs first-time focus
    /// setup.
    /// </summary>
    void ResetControllerNavigation(){
        questActions.Reset();
        ResetServices();
        controllerCatalog=null;
        navigationCatalog=null;
        controllerEntries.Clear();
        questNavigation.Focus(null);
        controllerInitialized=revealControllerRow=false;
        openedFrame=Time.frameCount;
    }
    /// <summary>
    /// Cancel unwinds one layer per press. An open shop steps back, and is dropped when Back
    /// returns false; then an abandon confirmation is cancelled, then the drawer closes, and
    /// finally the panel closes. While a shop is open it takes all other input.
    /// </summary>
    void TickControllerNavigation(){
        if(!ControllerInput.Available||!ControllerInput.UsingController||Time.frameCount==openedFrame)return;
        if(ControllerInput.Pressed(ControllerAction.Cancel)){
            if(butcher!=null){
                if(!butcher.Back()){butcher=null;ResetServices();}
                return;
            }
            if(gardener!=null){
                if(!gardener.Back()){gardener=null;ResetServices();}
                return;
            }
            if(trade!=null){
                if(!trade.Back()){trade=null;ResetServices();}
                return;
            }
            if(abandon.CancelConfirmation()){questActions.Reset();return;}
            if(drawer.Selected!=null){drawer.Reset();questActions.Reset();return;}
            Close();return;
        }
        if(trade!=null){trade.PollController();return;}
        if(gardener!=null){gardener.PollController();return;}
        if(butcher!=null){butcher.PollController();return;}
        // When services hold focus they consume the frame's input and the quest list is not moved.
        if(!actor.DialogueReady || PollServices())return;
        var entries=ControllerEntries();
        bool refreshFocus=false;
        // Reconcile runs only when a new catalog appears; its result says whether focus needs
        // re-syncing with the drawer.
        if(navigationCatalog!=controllerCatalog){navigationCatalog=controllerCatalog;refreshFocus=questNavigation.Reconcile(entries);}
        // The first time rows exist, focus and drawer are aligned, with an already selected drawer
        // row winning.
        if(!controllerInitialized&&entries.Count>0){
            controllerInitialized=true;
            if(drawer.Selected!=null)questNavigation.Focus(drawer.Selected);else drawer.Select(questNavigation.Focused);
            revealControllerRow=true;
        }else if(refreshFocus){
            if(drawer.Selected!=null){
                drawer.Reset();
                if(questNavigation.Focused!=null)drawer.Select(questNavigation.Focused);
            }
            revealControllerRow=true;
        }
        var gamepad=Gamepad.current;
        if(gamepad==null)return;
        // +1 for down, -1 for up, 0 when neither or both are pressed.
        int direction=(gamepad.dpad.down.wasPressedThisFrame?1:0)-(gamepad.dpad.up.wasPressedThisFrame?1:0);
        if(drawer.Selected!=null){
            if(gamepad.dpad.left.wasPressedThisFrame)questActions.FocusActions=false;
            if(gamepad.dpad.right.wasPressedThisFrame)questActions.FocusActions=true;
        }
        // With the drawer open and actions focused, the D-pad moves through actions; otherwise it
        // moves the list, and an open drawer follows the new focus.
        if(drawer.Selected!=null && questActions.FocusActions)questActions.Move(direction);
        else if(questNavigation.Move(entries,direction)){
            if(drawer.Selected!=null){drawer.Select(questNavigation.Focused);questActions.Reset(false);}
            revealControllerRow=true;
        }
        // Confirm works in three steps: open the focused row's drawer, then move focus into its
        // actions, then confirm the focused action.
        if(!ControllerInput.DialogueConfirmPressed()||questNavigation.Focused==null)return;
        var chosen=entries.FirstOrDefault(e=>e.Key==questNavigation.Focused);
        if(chosen==null)return;
        if(drawer.Selected!=chosen.Key){drawer.Select(chosen.Key);questActions.Reset();return;}
        if(!questActions.FocusActions){questActions.FocusActions=true;return;}
        questActions.Confirm();
    }
    /// <summary>
    /// Row rects are only recorded on Repaint, when layout has assigned real positions.
    /// </summary>
    void MeasureControllerRow(string key,Rect row){
        if(Event.current.type==EventType.Repaint && key==questNavigation.Focused)focusedRow=row;
    }
    /// <summary>
    /// Scrolls just enough to bring the focused row into view. Example: a row at 300–340 with
    /// scroll 0 and a viewport of 200 sets scroll.y to 140.
    /// </summary>
    void RevealControllerRow(float viewportHeight){
        if(!revealControllerRow || Event.current.type!=EventType.Repaint || viewportHeight<=0f)return;
        revealControllerRow=false;
        if(focusedRow.yMin<scroll.y)scroll.y=focusedRow.yMin;
        else if(focusedRow.yMax>scroll.y+viewportHeight)scroll.y=focusedRow.yMax-viewportHeight;
        scroll.y=Mathf.Max(0,scroll.y);
    }
    void DrawControllerHint(){
        if(!ControllerInput.UsingController)return;
        if(serviceFocus){
            GUILayout.Label("D-pad ↑/↓ · Services   A · Open   → · Quests   B · Back",DialogTheme.Small);
            return;
        }
        var chosen=ControllerEntries().FirstOrDefault(e=>e.Key==questNavigation.Focused);
        GUILayout.Label(drawer.Selected == null ? "D-pad ↑/↓ · Quests   A · Open   B · Close" : questActions.FocusActions ? "D-pad ↑/↓ · Actions   ← · Quest list   A · Select   B · Back" : "D-pad ↑/↓ · Quests   → · Actions   A · Actions   B · Back",DialogTheme.Small);
    }
    /// <summary>
    /// When salvageTrade is present it decides alone; when absent, the NPC id or quest id
    /// "neighbor-silas" enables the salvage trade.
    /// </summary>
    bool HasServices=>actor!=null && ((bool?)actor.Data["butcher"]==true || (bool?)actor.Data["gardener"]==true || (string)actor.Data["service"]=="armor-recovery" || ((bool?)actor.Data["salvageTrade"]??(actor.QuestId=="neighbor-silas"||actor.Id=="neighbor-silas")));
    /// <summary>
    /// Service focus starts on whenever the NPC has services.
    /// </summary>
    void ResetServices(){serviceFocus=HasServices;serviceActions.Reset();}
    /// <summary>
    /// Returns true when services consumed this frame's input. Left enters services only when quest
    /// actions are not focused, and right leaves only if quest rows exist.
    /// </summary>
    bool PollServices(){
        if(!HasServices)return false;
        var gamepad=Gamepad.current;
        if(gamepad==null)return false;
        if(!serviceFocus && gamepad.dpad.left.wasPressedThisFrame && (drawer.Selected==null || !questActions.FocusActions)){serviceFocus=true;serviceActions.Reset();}
        if(!serviceFocus)return false;
        questActions.FocusActions=false;
        if(gamepad.dpad.right.wasPressedThisFrame && ControllerEntries().Count>0){serviceFocus=false;questActions.FocusActions=true;return false;}
        serviceActions.Move((gamepad.dpad.down.wasPressedThisFrame?1:0)-(gamepad.dpad.up.wasPressedThisFrame?1:0));
        if(ControllerInput.DialogueConfirmPressed())serviceActions.Confirm();
        return true;
    }
    /// <summary>
    /// Each service button resets the drawer and creates a fresh trade object, which then takes
    /// over drawing and controller input until it is dismissed.
    /// </summary>
    void DrawServices(){
        serviceActions.FocusActions=serviceFocus;using(serviceActions.Begin(actor.Id,actor.Data)){GUI.enabled=CanAct;
        if((bool?)actor.Data["butcher"]==true && QuestPanelStyle.Action("Shop with the Butcher",DialogTheme.Primary,true)){drawer.Reset();butcher=new ButcherTrade(world.Flow.session,actor.Id,actor.DisplayName,()=>CanAct);butcher.Open();}
        if((bool?)actor.Data["gardener"]==true && QuestPanelStyle.Action("Shop with the Gardener",DialogTheme.Primary,true)){drawer.Reset();gardener=new GardenerTrade(world.Flow.session,actor.Id,actor.DisplayName,()=>CanAct);gardener.Open();}
        if((string)actor.Data["service"]=="armor-recovery" && QuestPanelStyle.Action("Recover armor & moonshards",DialogTheme.Primary)){drawer.Reset();trade=new SilasTrade(world.Flow.session,actor.Id,actor.DisplayName);trade.Open();}
        if((bool?)actor.Data["salvageTrade"] ?? (actor.QuestId=="neighbor-silas"||actor.Id=="neighbor-silas")){
            if(QuestPanelStyle.Action("Trade old gear",DialogTheme.Primary)){drawer.Reset();trade=new SilasTrade(world.Flow.session);trade.Open();}
            GUILayout.Space(10);
        }
        }
    }
    /// <summary>
    /// All of these must hold for any command button or service to be usable.
    /// </summary>
    bool CanAct=>synchronized && !loading && !submitting && actor!=null && actor.Interactable && identity==CurrentIdentity && !world.Flow.session.IsWorking && !world.Flow.session.Blocked;
    /// <summary>
    /// Combines the world identity with the selected town, so switching town counts as a different
    /// identity.
    /// </summary>
    string CurrentIdentity=>world.Identity+":"+world.Flow.session.SelectedTownId;
    public void Initialize(TownNpcs owner){world=owner;current=this;}
    /// <summary>
    /// Ignored for non-interactable targets, or while the session is busy without being blocked. It
    /// then resets all panel, shop and navigation state. A blocked session skips Refresh and leaves
    /// the reload button in OnGUI as the way forward.
    /// </summary>
    public void Open(NpcActor target){
        if(target==null||!target.Interactable)return;
        // Never replace an in-flight save/quest response with a second one.
        if(world.Flow.session.IsWorking && !world.Flow.session.Blocked)return;
        if(materials==null)materials=new HudSnapshot();actor=target;identity=CurrentIdentity;
        drawer.Reset();abandon.Reset();scroll=Vector2.zero;actionStatus="";trade=null;gardener=null;butcher=null;synchronized=false;ResetControllerNavigation();
        if(!world.Flow.session.Blocked)Refresh();
    }
    /// <summary>
    /// Requests a conversation hold for the speaker. The result is dropped if a newer Refresh or a
    /// Close happened, or if the actor or identity changed. On success the NPC's clock entry is
    /// applied to the actor. The next hold renewal is scheduled 4 seconds out in unscaled time.
    /// </summary>
    async Task Refresh(){
        int version=++refreshVersion;var speaker=actor;var owner=identity;loading=true;synchronized=false;
        bool ok=await world.Flow.session.RefreshNpcs(speaker.Id,"hold",conversation:true,reason:"conversation");
        if(this==null||version!=refreshVersion||actor!=speaker||identity!=owner||CurrentIdentity!=owner)return;
        synchronized=ok;
        var npcs=world.Flow.session.NpcWorld;
        if(ok&&npcs!=null)
            speaker.ApplyTransformation(npcs["clocks"]?[speaker.Id] as JObject,(double)npcs["now"]);
        loading=false;renewAt=Time.unscaledTime+4f;
    }
    /// <summary>
    /// The close checks run before navigation. Navigation itself can Close, so the actor is checked
    /// again before the periodic renewal.
    /// </summary>
    void Update(){
        if(actor==null)return;
        if(!actor.Interactable){Close();return;}
        // A consented battle opens its own surface.
        if(actor.CombatState!=null && !submitting){Close();return;}
        drawer.Tick();
        var session=world.Flow.session;
        if(!world.Flow.Entered || identity!=CurrentIdentity || DesktopSettings.IsOpen || world.Flow.workshop.IsOpen){Close();return;}
        if(!actor.InRange(world.Flow.player.transform.position) || ((Keyboard.current ?.escapeKey.wasPressedThisFrame ?? false))){Close();return;}
        TickControllerNavigation();
        if(actor==null || session.Busy || loading)return;
        // Renews the hold every 4 seconds without awaiting it; it runs only after a successful
        // sync and while the session is not busy.
        if(synchronized && Time.unscaledTime>=renewAt){
            renewAt=Time.unscaledTime+4f;
            session.RefreshNpcs(actor.Id,"hold");
        }
    }
    /// <summary>
    /// Bumping refreshVersion voids any in-flight Refresh. The hold is released only if an actor
    /// was open.
    /// </summary>
    void Close(){
        var id=actor==null?null:actor.Id;var owner=identity;refreshVersion++;loading=false;ResetControllerNavigation();trade=null;gardener=null;butcher=null;actor=null;synchronized=false;drawer.Reset();
        if(id!=null)Release(id,owner);
    }
    /// <summary>
    /// Polls every 100 ms while the session is busy. It then releases only if the identity is
    /// unchanged, the session is ready and the panel has not reopened on the same NPC.
    /// </summary>
    async Task Release(string id,string owner){
        while(this!=null && CurrentIdentity==owner && world.Flow.session.Busy)await Task.Delay(100);
        if(this!=null && CurrentIdentity==owner && world.Flow.session.Ready && (actor==null||actor.Id!=id))await world.Flow.session.RefreshNpcs(id,"release");
    }
    /// <summary>
    /// Draws nothing unless this instance is current and the actor is ready. A transforming actor
    /// is also hidden while it is loading.
    /// </summary>
    void OnGUI(){using(GraphicsPathDiagnostics.Scope __npcDialogueGraphicsPath=GraphicsPathDiagnostics.Gui(nameof(NpcDialogue),Event.current)){
    if(!IsOpen || current!=this || !world.Flow.Entered)return;
    if(!actor.DialogueReady || actor.CanTransform && loading)return;
    var session=world.Flow.session;
    using(DialogTheme.Use()){
        // Scales against a 1100×700 baseline, never above 1. Example: 880×560 gives 0.8, so layout
        // works in 1100×700 logical units.
        var screenScale=Mathf.Min(1,Mathf.Min(Screen.width/1100f,Screen.height/700f));
        GUI.matrix=Matrix4x4.Scale(Vector3.one*screenScale);
        // Depth is raised for the dialog and restored before every return.
        int oldDepth=GUI.depth;GUI.depth=-60;
        float width=Screen.width/screenScale,height=Screen.height/screenScale;
        // An open shop replaces the quest panel; its Draw returning true closes the shop.
        if(butcher!=null){if(butcher.Draw(GameplayDialog.Left(width,height,500)))butcher=null;GUI.depth=oldDepth;return;}
        if(gardener!=null){if(gardener.Draw(GameplayDialog.Left(width,height,500)))gardener=null;GUI.depth=oldDepth;return;}
        if(trade!=null){if(trade.Draw(GameplayDialog.Left(width,height,660)))trade=null;GUI.depth=oldDepth;return;}
        var box=GameplayDialog.Left(width,height,float.MaxValue,float.MaxValue);
        // The list column is at most 380 wide, or half the available width minus 12.
        box.width=Mathf.Min(380,(box.width-12)/2);
        var collapsedHeight=box.height;
        box=layout.Fit(box,actor.DisplayName,false);
        // One specific offer key gets a 1000-wide drawer; every other key gets 440.
        drawer.PreferredWidth=drawer.Selected=="veldador-lycan-a-choice-of-nature:offer-lycan"?1000:440;
        bool drawerOpen=drawer.Selected!=null;
        var pointer=Event.current;
        // Preserve normal click-away dismissal without counting the inline drawer.
        if(pointer.type==EventType.MouseDown && pointer.button==0 && !box.Contains(pointer.mousePosition) && (!drawerOpen || !drawer.Bounds(box,collapsedHeight).Contains(pointer.mousePosition))){
            pointer.Use();Close();GUI.depth=oldDepth;return;
        }
        // The details drawer is drawn before the dialog window begins, using the list box and the
        // pre-fit height.
        if(drawerOpen)DrawDetails(box,collapsedHeight);
        bool close=GameplayDialog.Begin(box,actor.DisplayName,!submitting);
        layout.BeginFixed();
        var greeting=(string)actor.Data["greeting"];
        GUILayout.Label(!string.IsNullOrWhiteSpace(greeting)?greeting:"Choose a story to discuss.",DialogTheme.Body);
        GUILayout.Space(10);GUI.enabled=true;layout.EndFixed(0);
        layout.Begin(ref scroll);
        // Quests are still listed below while loading; a blocked session offers a reload, and a
        // failed sync offers a retry.
        if(loading)GUILayout.Label("Updating quests… You can browse while we check.",DialogTheme.Small);
        else if(session.Blocked){
            GUILayout.Label(session.Status);
            if(!session.IsWorking && QuestPanelStyle.Action("Reload server save",DialogTheme.Primary))Recover();
        }else if(!synchronized){
            GUILayout.Label(session.Status);
            if(!session.IsWorking && QuestPanelStyle.Action("Try again"))Refresh();
        }
        DrawQuests();
        GUI.enabled=CanAct;
        // The fight button appears only for combat-enabled NPCs whose encounter NpcStoryEncounter
        // allows for the current state and quests.
        if(actor.CombatEnabled && NpcStoryEncounter.CanStart(actor.Data,session.State,session.Quests))
            if(QuestPanelStyle.Action(NpcStoryEncounter.Enabled(actor.Data)?"I'm ready — begin encounter":"Fight "+actor.DisplayName,DialogTheme.Primary))StartFight();
        GUI.enabled=true;layout.End();
        // The last rect after layout.End is the scroll viewport, used to reveal the focused row.
        RevealControllerRow(GUILayoutUtility.GetLastRect().height);
        layout.BeginFixed();
        DrawControllerHint();
        if(synchronized && !session.Blocked && !string.IsNullOrEmpty(actionStatus))GUILayout.Label(actionStatus,DialogTheme.Small);
        layout.EndFixed(1);
        DialogTheme.EndDialog();
        QuestSupplyPresentation.PaintTooltip();
        GUI.depth=oldDepth;
        // Closing is deferred until the dialog has ended and depth is restored.
        if(close)Close();
    }
}}
    /// <summary>
    /// Reloads the server save, then refreshes only if the panel is still open and the session is
    /// no longer blocked.
    /// </summary>
    async Task Recover(){
        actionStatus="";
        drawer.Reset();
        await world.Flow.session.Reload();
        if(this!=null && actor!=null && !world.Flow.session.Blocked)await Refresh();
    }

    /// <summary>
    /// Closes the panel when the encounter begins, otherwise shows the session status; submitting
    /// blocks other actions meanwhile.
    /// </summary>
    async Task StartFight(){
        submitting=true;try{
            if(await world.GetComponent<NpcCombat>().Begin(actor))Close();
            else actionStatus=world.Flow.session.Status;
        }finally{submitting=false;}
    }
    /// <summary>
    /// Accept All appears only when more than one distinct chain is on offer.
    /// </summary>
    void DrawQuests(){
        DrawServices();
        var entries=ControllerEntries();
        if(entries.Count==0){GUI.enabled=true;GUILayout.Label(loading ? "Checking for tasks…" : "There are no available tasks to discuss right now.");return;}
        int offers=entries.Where(e=>e.Offer).Select(e=>JournalEntries.Key(e.Chain)).Distinct().Count();
        if(offers>1 && QuestPanelStyle.Action($"Accept All ({offers})",DialogTheme.Primary))AcceptAll();
        GUI.enabled=true;
        foreach(var category in QuestPriority.Categories){
            var group=entries.Where(e=>!e.Locked&&QuestMarkerStyle.Category(e.Chain)==category).ToList();
            if(group.Count==0)continue;
            GUILayout.Label(QuestPriority.Label(category),DialogTheme.Heading);
            DrawGroup(group,"In progress",0);DrawGroup(group,"Available",1);
        }
        DrawGroup(entries,"Locked",2);
    }
    /// <summary>
    /// Group 0 lists unlocked in-progress rows, 1 unlocked offers and 2 locked rows; empty groups
    /// draw no heading.
    /// </summary>
    void DrawGroup(List<NpcQuestEntries.Entry> entries,string title,int group){
        var rows=entries.Where(e=>group==2 ? e.Locked : !e.Locked && e.Offer==(group==1)).ToList();
        if(rows.Count==0)return;
        GUILayout.Label(title,DialogTheme.Eyebrow);
        foreach(var entry in rows){
            bool focused=ControllerInput.UsingController && questNavigation.Focused==entry.Key;
            // Clicking a row also moves controller focus to it, so mouse and gamepad stay in sync.
            if(NpcQuestRow.Draw(entry,drawer.Selected==entry.Key || focused)){
                questNavigation.Focus(entry.Key);
                drawer.Select(entry.Key);
                questActions.Reset();
            }
            MeasureControllerRow(entry.Key,GUILayoutUtility.GetLastRect());
        }
        GUILayout.Space(10);
    }
    /// <summary>
    /// Resets the drawer if the selected key is no longer among the entries. The last HUD snapshot
    /// is kept when no new one is available.
    /// </summary>
    void DrawDetails(Rect list,float availableHeight){
        var entry=ControllerEntries().FirstOrDefault(e=>e.Key==drawer.Selected);if(entry==null){drawer.Reset();return;}
        materials=KeeperHud.SnapshotFor(world.Flow)??materials;
        drawer.Draw(list,availableHeight,true,width=>DrawSelected(entry,width),width=>DrawFooter(entry));
    }
    /// <summary>
    /// Locked rows show only their lock text and offers show the offer view. Other rows may add the
    /// coat choice before the step details.
    /// </summary>
    void DrawSelected(NpcQuestEntries.Entry chosen,float contentWidth){
        if(chosen.Locked){
            QuestPanelStyle.Header(chosen.Chain,"Locked");
            GUILayout.Label(chosen.LockedDescription);return;
        }
        if(chosen.Offer){QuestOfferPresentation.Draw(chosen.Chain,chosen.Step,materials,world.Flow,contentWidth);return;}
        if(LycanCoatChoice.Offered(chosen))lycanCoat.Draw(chosen,identity,contentWidth);
        details.Draw(chosen.Chain,new[]{chosen.Step},contentWidth,world.Flow,materials,chosen.Offer?"Available":QuestPriority.Ready(chosen)?"Ready to turn in":"In progress");
    }
    /// <summary>
    /// The actions scope key changes while confirming an abandon, keeping action focus separate for
    /// the two states.
    /// </summary>
    void DrawFooter(NpcQuestEntries.Entry chosen){
        if(chosen.Locked)return;
        bool enabled=GUI.enabled;
        using(questActions.Begin(chosen.Key+(abandon.Confirming?":confirm":":actions"),chosen.Step)){
            if(!abandon.Confirming)DrawActions(chosen);
            GUI.enabled=enabled && CanAct;
            if(!chosen.Offer)abandon.Draw(chosen.Chain,world.Flow,materials);
            GUI.enabled=enabled;
        }
    }
    /// <summary>
    /// Clears the static reference only if it still points at this instance.
    /// </summary>
    void OnDestroy(){if(current==this)current=null;}
}
}
