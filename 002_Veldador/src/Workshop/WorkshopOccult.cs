/*
 * Draws the occult station's moonshard window and sends its crafting commands. DrawWindow wraps
 * DrawBody in an error guard. DrawBody resets all sub-views when the account, town or slot
 * changes, then sends repair and recipe tabs to the shared bench and every other tab to
 * DrawContent. DrawContent picks the cradle, fusion, armor, bag or harness view. Each sub-view
 * reports actions through Command, which allows one request at a time and drops a reply that
 * arrives after the keeper identity has changed.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.Game;
using Veldador.UI;
namespace Veldador.Workshop
{
    /// <summary>Moonstone tabs and their ordinary progression window.</summary>
    public sealed class WorkshopOccult
    {
        readonly WorkshopPanel panel;
        readonly MooncraftDescriptions data = new MooncraftDescriptions();
        readonly MooncraftCradle cradle;
        readonly MooncraftArmor armor;
        readonly OccultBagSockets bag;
        readonly OccultPetHarness harness = new OccultPetHarness();
        readonly OccultViewState viewState = new OccultViewState();
        readonly MooncraftFusion fusion;
        /// <summary>
        /// Tabs holds the labels and TabKeys the tab value each label selects, so the third label
        /// sets tab to 3. No label selects tab 1.
        /// </summary>
        static readonly string[] Tabs = { "Quest\nrepairs", "Crafting\nrecipes", "Moon\nshards", "Shardcraft", "Socketing", "Bag items", "Pet harness" };
        static readonly int[] TabKeys = { 0, 2, 3, 4, 5, 6, 7 };
        /// <summary>
        /// working blocks overlapping commands. Once renderError is set, the body stops drawing
        /// until Open clears it.
        /// </summary>
        string identity, message, renderError; bool working;
        /// <summary>
        /// Combines account id, town and slot. Unlike the panel's KeeperIdentity, it leaves out the
        /// server endpoint.
        /// </summary>
        string Identity => (string)panel.session.Account?["id"] + ":" + panel.session.SelectedTownId + ":" + panel.session.SelectedSlot;
        public WorkshopOccult(WorkshopPanel owner) { panel=owner; cradle=new MooncraftCradle(data); bag=new OccultBagSockets(data); armor=new MooncraftArmor(data); fusion=new MooncraftFusion(data); }
        /// <summary>
        /// Clears messages and the render error and resets every sub-view. It runs when the panel
        /// opens the occult station and whenever Identity changes.
        /// </summary>
        public void Open() { message=null; renderError=null; cradle.Reset(); armor.Reset(); bag.Reset(); harness.Reset(); fusion.Reset(); }
        public bool DrawWindow(Rect window, ref int tab, ref Vector2 scroll, WorkshopBench bench)
        {
            PopupHeader.Frame(window);
            bool enabled=GUI.enabled;
            // ExitGUIException passes through because Unity uses it to abort a GUI pass. Any other
            // error is logged and replaced by a fixed notice. GUI.enabled is restored in finally
            // because DrawBody lowers it.
            try { if (renderError==null) DrawBody(window, ref tab, ref scroll, bench); }
            catch (System.Exception sourceError) when (!(sourceError is ExitGUIException)) { renderError="This panel could not display your Keeper’s crafting data. Close it and try again."; Debug.LogException(sourceError); }
            finally { GUI.enabled=enabled; }
            if (renderError!=null) MooncraftTheme.Text(new Rect(window.x+24, window.y+188, window.width-48, 90), renderError, 14, null, false, false, TextAnchor.UpperLeft);
            bool close=WorkshopChrome.Close(window); GUI.enabled=enabled; return close;
        }
        /// <summary>
        /// Extra content height for the window: fusion's height plus 88 on tab 4, a fixed 634 on
        /// tab 3, armor's height plus 36 on tabs 5 to 7, and 0 for tabs 0 and 2.
        /// </summary>
        public float RequiredHeight(int tab) => tab==4 ? 88+fusion.Height : tab==3 ? 634 : tab>=5 ? 36+armor.Height(null) : 0;
        void DrawBody(Rect window, ref int tab, ref Vector2 scroll, WorkshopBench bench)
        {
            // Comparing with the live Identity means a keeper, town or slot switch wipes stale
            // selections before anything from the new save is drawn.
            if (identity!=Identity) { identity=Identity; Open(); }
            var session=panel.session;
            JObject state=viewState.Read(session.State);
            PopupHeader.Frame(new Rect(window.x, window.y, window.width, window.height));
            using (new GUI.GroupScope(window))
            {
                float popupWidth=window.width;
                WorkshopChrome.Header(popupWidth, panel, false);
                WorkshopChrome.Tabs(popupWidth, Tabs, TabKeys, ref tab, ref scroll);
                Rect viewport=WorkshopChrome.Content(window);

                // A blocked session shows only its status and a reload button, which is disabled
                // while a session request runs.
                if (session.Blocked)
                {
                    MooncraftTheme.Text(new Rect(16, 188, popupWidth-32, 88), session.Status, 14, null, false, false, TextAnchor.UpperLeft);
                    if (MooncraftTheme.Button(new Rect(16, 284, popupWidth-32, 38), "Reload server save", !session.IsWorking)) session.Reload();
                    return;
                }
                // The controls below are disabled during a session request or a pending occult
                // command. The earlier value is restored after the content is drawn.
                bool savedEnabled=GUI.enabled; GUI.enabled=savedEnabled && !session.IsWorking && !working;
                if (tab<3)
                {
                    using (new GUILayout.AreaScope(viewport))
                    {
                        // Tab 0 draws repairs directly. Tab 2 draws recipes inside a scroll view;
                        // the controller position is read before the view, then passed with the
                        // view's size to RevealCurrent afterwards.
                        if (tab==0) bench.Repairs(viewport.width);
                        else { int overscroll=QuestControllerActions.Position; using (var scope=new GUILayout.ScrollViewScope(scroll))
                        { scroll=scope.scrollPosition; bench.Recipes(null); }
                        QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, overscroll); }
                    }
                }
                else
                {
                    // Tabs 3 and up draw at fixed positions without a scroll view, so the shared
                    // scroll offset is zeroed.
                    scroll=Vector2.zero;
                    DrawContent(viewport, tab, state);
                }
                ShardTooltip.Restrict(viewport); GUI.enabled=savedEnabled;
            }
        }
        void DrawContent(Rect viewport, int tab, JObject state)
        {
            bool shardcraft=tab==4, socket=tab==5; float width=viewport.width;
            // A missing state or missing flag counts as locked.
            bool unlocked=(bool?)state?["mooncraft"]?["unlocked"]??false;
            // Tab 7 is the harness. Tabs 5 and 6 share one block: tab 6 lists bag items whenever
            // state exists, and tab 5 shows armor sockets only once unlocked. Tabs 3 and 4 show
            // the shard count above the cradle or fusion view.
            if (tab==7) using (new GUI.GroupScope(viewport))
            { MooncraftTheme.Text(new Rect(0,0,width,30), message??"Fit inventory gems to an owned harness.", 15, null, false, false, TextAnchor.UpperLeft);
              if (unlocked) harness.Draw(new Rect(0,38,width,viewport.height-38), state, data, Command);
              else MooncraftTheme.Text(new Rect(0,42,width,80), "Learn socketing from Jonas in A place for moonlight.", 14, null, false, false, TextAnchor.UpperLeft); }
            else if (socket || tab==6) using (new GUI.GroupScope(viewport))
            { string label=socket?"Choose a socket below":unlocked?"Only unequipped items with a gem are shown.":"Learn socketing from Jonas in A place for moonlight to remove gems."; MooncraftTheme.Text(new Rect(0,0,viewport.width,28), message??label, 13, null, false, false, TextAnchor.UpperLeft);
              if (!socket && state!=null) bag.Draw(new Rect(0,36,viewport.width,armor.Height(state)), state, Command);
              else if (unlocked) armor.Draw(new Rect(0,36,viewport.width,armor.Height(state)), state, cradle.Effect, Command);
              else MooncraftTheme.Text(new Rect(0,42,viewport.width,80), state==null?"Sign in to work with your saved moonshards.":"Speak to Jonas: A place for moonlight. He supplies your first shard and teaches you to socket armor.", 14, null, false, false, TextAnchor.UpperLeft); }
            else using (new GUI.GroupScope(viewport))
            {
                MooncraftTheme.Text(new Rect(0,0,width,24), shardcraft?"Shardcraft · Two natures, one stone":"A little moonlight, made yours.", 17, null, true, true, TextAnchor.UpperLeft);
                MooncraftTheme.Fill(new Rect(0,36,width,38), MooncraftTheme.ColorOf("#263d50"));
                MooncraftTheme.Fill(new Rect(0,36,2,38), MooncraftTheme.ColorOf("#b4d4f0"));
                // A pending or last command message replaces the shard count. Without state, the
                // count reads 0.
                MooncraftTheme.Text(new Rect(12,46,width-24,24), message??$"{state?["moonshards"]??(JToken)0} raw moonshards", 13, null, false, false, TextAnchor.UpperLeft);
                if (!unlocked) MooncraftTheme.Text(new Rect(0,92,width,65), state==null?"Sign in to work with your saved moonshards.":"Speak to Jonas: A place for moonlight. He supplies your first shard and teaches you to socket armor.", 14, null, false, false, TextAnchor.UpperLeft);
                else if (shardcraft) fusion.Draw(new Rect(0,88,width,fusion.Height), state, Command);
                else cradle.Draw(new Rect(0,84,width,550), state, Command);
            }
        }
        async void Command(string name, JObject extra)
        {
            var session=panel.session;
            // Requests are dropped while one is already running, while the session is blocked, or
            // while it is not ready. The station and command name are then written into the
            // caller's extra object.
            if (working || session.Blocked || !session.Ready) return;
            working=true; message="Working with moonlight…"; string owner=Identity;
            try
            {
                extra["station"]="occult"; extra["command"]=name;
                JObject result=await session.Command(extra, "workshop-command");
                // The keeper changed during the await, so the reply belongs to another save and is
                // not shown. finally still clears working.
                if (owner!=Identity) return;
                if (result==null) { message=session.Status; return; }
                // After attuning, the cradle is marked not loaded; after fusing, the fusion view
                // is told the stone was collected. Then a command-specific message is chosen, with
                // a generic one for any other name.
                if (name=="moon-attune") cradle.Loaded=false; if (name=="moon-fuse") fusion.Collected();
                message=name=="moon-attune" ? "Shard attuned. Open Socketing to choose an empty armor socket." : name=="moon-set" ? "Shard seated. Its buff applies while equipped." : name=="moon-extract" ? "Shard recovered intact, with its rank preserved." : name=="moon-split" ? "Moonshard split and saved. Its unchanged gem and 1 Moondust are in your inventory." : name=="moon-reinforce" ? "Shard reinforced. Its higher-rank bonuses apply while equipped." : name=="moon-fuse" ? "Stone collected and saved to your bag. Open Socketing to fit it." : "Progress saved.";
            }
            finally { working=false; }
        }
    }
}
