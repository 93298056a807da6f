/*
 * Runs the trade dialog for one gardener NPC. It fetches a menu from the workshop session and
 * draws two tabs: regular meals paid for with bones, and spicy meals. Every purchase goes through
 * a review step in NpcShopControls before the command is sent. Send is the only path to the
 * server; the busy flag drops overlapping requests, and each reply replaces menu. Draw runs once
 * per IMGUI event, so tab switches are stored in pendingTab and applied only at the next Layout
 * event. Back lets the caller close the dialog only after any open review and any selection have
 * been cleared.
 */
using System;
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static Veldador.UI.DialogTheme;

namespace Veldador.Game
{
    internal sealed class GardenerTrade
    {
        /// <summary>
        /// Tab labels; Draw treats index 0 as the regular-meal tab and index 1 as the spicy tab.
        /// </summary>
        static readonly string[] Tabs = { "Bones for food", "Spicy meals" };
        /// <summary>
        /// Meal types that tab 0 looks up through FoodPresentation.Recipe, drawn in this order.
        /// </summary>
        static readonly int[] RegularMeals = { 1, 2 };
        readonly WorkshopSession session;
        readonly string npcId;
        readonly string npcName;
        readonly Func<bool> canAct;
        readonly NpcShopControls controls = new();
        readonly DialogContentLayout layout = new();
        /// <summary>
        /// Gardener object from the last reply; it is null before the first reply, after Recover,
        /// or when a reply has no "gardener" object.
        /// </summary>
        JObject menu;
        /// <summary>
        /// Id of the expanded offer tile; null means no tile is expanded.
        /// </summary>
        string selected;
        int tab;
        bool busy;
        Vector2 scroll;
        float contentWidth;
        string message = "";
        int quantity = 1;
        /// <summary>
        /// Tab waiting to be applied at the next Layout event; -1 means no switch is pending.
        /// </summary>
        int pendingTab = -1;

        internal void PollController() { controls.Poll(); }
        /// <summary>
        /// Returns true when it used up the back action, either by cancelling a review or by
        /// clearing the selection; false lets the caller close the dialog.
        /// </summary>
        internal bool Back()
        {
            if (controls.CancelReview()) return true;
            if (selected == null) return false;
            selected = null;
            quantity = 1;
            controls.Reset();
            return true;
        }

        public GardenerTrade(WorkshopSession session, string id, string name, Func<bool> canAct)
        {
            this.session = session;
            npcId = id;
            npcName = name;
            this.canAct = canAct;
        }

        /// <summary>
        /// The task is discarded, so the menu arrives on a later frame rather than during this
        /// call.
        /// </summary>
        public void Open() => _ = Send(new()
        {
            ["command"] = "gardener-list"
        });

        async Task Send(JObject command)
        {
            // A command is dropped without any message if a request is already in flight, the
            // caller can't act, or the session is working.
            if (busy || !canAct() || session.IsWorking) return;
            busy = true;
            message = "Speaking with " + npcName + "…";
            // The NPC id is added here, so callers set only the command-specific fields.
            command["npcId"] = npcId;
            try
            {
                var result = await session.Command(command, "workshop-command");
                menu = result?["gardener"] as JObject;
                // A null result shows the session status; a successful gardener-buy shows a
                // confirmation; any other successful command clears the message.
                message = result == null ? session.Status :
                    (string)command["command"] == "gardener-buy" ? "Meals prepared. Progress saved." : "";
                quantity = 1;
            }
            finally { busy = false; }
        }

        public bool Draw(Rect available)
        {
            // Applying the switch only at Layout keeps Layout and Repaint drawing the same
            // controls; selection, quantity, scroll and review state are reset because each tab
            // shows different offers.
            if (Event.current.type == EventType.Layout && pendingTab >= 0)
            {
                tab = pendingTab;
                pendingTab = -1;
                selected = null;
                quantity = 1;
                scroll = Vector2.zero;
                controls.Reset();
            }
            using (controls.Begin(tab + ":" + selected, menu, session.State))
            {
            // While a review is open it replaces the whole dialog, and confirming is allowed only
            // when not busy, able to act, not working and not blocked.
            if (controls.Reviewing)
                return controls.DrawReview(available, npcName, !busy && canAct() && !session.IsWorking && !session.Blocked,
                    command => Send(command));
            string heading = npcName + " · Gardener";
            Rect area = layout.Fit(available, heading, false);
            contentWidth = area.width - 40f;
            bool open = GameplayDialog.Begin(area, heading, !busy, true);
            layout.BeginFixed();
            GUILayout.Label("Exchange bones for a prepared meal, or bring ingredients for spicy meals.", Body);
            GUILayout.Label($"Bones in your bag: {(int?)session.State?["inventory"]?["bones"] ?? 0}", Eyebrow);
            bool wasEnabled = GUI.enabled;
            // Tab buttons ignore session.Blocked, so the player can still switch tabs while the
            // offers are disabled.
            GUI.enabled = wasEnabled && !busy && !session.IsWorking && canAct();
            int chosenTab = NpcShopControls.Tabs(tab, Tabs);
            // Deferred to the next Layout event rather than assigned mid-event.
            if (chosenTab != tab) pendingTab = chosenTab;
            GUI.enabled = wasEnabled;
            layout.EndFixed(0);
            // The position is read before the scroll area is built, so RevealCurrent can scroll it
            // into view using the area's final size.
            int reveal = QuestControllerActions.Position;
            layout.Begin(ref scroll);
            GUI.enabled = wasEnabled && !busy && canAct() && !session.IsWorking && !session.Blocked;
            if (menu?["offers"] is JArray offers)
            {
                // Meal types with no matching recipe in offers are skipped.
                if (tab == 0)
                    foreach (int mealType in RegularMeals)
                        if (FoodPresentation.Recipe(offers, mealType) is JToken offer) DrawOffer(offer);
                // The spicy card writes selected and quantity back through the refs and sends its
                // command to Review.
                if (tab == 1)
                    foreach (var offer in offers)
                        if ((string)offer["kind"] == "spicy")
                            SpicyFoodTradeCard.Draw(offer, session.State, "gardener", contentWidth, ref selected, ref quantity,
                                command => Review(command, offer));
            }
            GUI.enabled = wasEnabled;
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, Small);
            layout.End();
            QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, reveal);
            layout.BeginFixed();
            GUI.enabled = wasEnabled && !busy && !session.IsWorking;
            // While the session is blocked, the refresh button is replaced by the status text and
            // a reload button.
            if (session.Blocked)
            {
                GUILayout.Label(session.Status, Small);
                if (NpcShopControls.Button("Reload server save")) _ = Recover();
            }
            else if (NpcShopControls.Button("Refresh menu", GUILayout.Width(130)))
                Open();
            GUI.enabled = wasEnabled;
            controls.Hint();
            layout.EndFixed(1);
            DialogTheme.EndDialog();
            return open;
            }
        }

        /// <summary>
        /// Draws one offer tile. An unselected tile shows a Choose button; a selected tile shows a
        /// quantity picker and a buy button that opens the review. For example, quantity 3 at
        /// boneCost 5 gives the label "Buy 3 · 15 bones". When maximum is 0, the button is disabled
        /// and shows the offer's "unavailable" text.
        /// </summary>
        void DrawOffer(JToken offer)
        {
            string id = (string)offer["id"];
            bool selectedTile = selected == id;
            int maximum = (int)offer["maximum"];
            int boneCost = (int)offer["boneCost"];
            GUILayout.BeginVertical(selectedTile ? SelectedTile : Tile);
            GUILayout.BeginHorizontal();
            HudArt.Icon(GUILayoutUtility.GetRect(44, 44, GUILayout.Width(44)), id);
            GUILayout.BeginVertical();
            GUILayout.Label(FoodPresentation.Name(offer), Heading);
            GUILayout.Label($"Pay {boneCost} bones each", Body);
            GUILayout.Label($"Carrying {offer["owned"]} / {offer["limit"]} · {offer["reserved"]} reserved for cooking", Small);
            // Healing is a fraction, so 0.25 is shown as "25%".
            GUILayout.Label($"Restores {(float)offer["healing"] * 100:0}% health · {offer["cooldown"]}s shared cooldown", Small);
            GUILayout.EndVertical(); GUILayout.EndHorizontal();
            bool wasEnabled = GUI.enabled;
            // Using &= keeps any outer disabled state.
            GUI.enabled &= maximum > 0;
            if (!selectedTile)
            {
                if (NpcShopControls.Button(maximum > 0 ? "Choose" : (string)offer["unavailable"]))
                { selected = id; quantity = 1; }
            }
            else
            {
                quantity = NpcShopControls.Quantity(quantity, maximum);
                if (NpcShopControls.Button(maximum > 0 ? $"Buy {quantity} · {quantity * boneCost} bones" : (string)offer["unavailable"], Primary))
                    Review(new()
                    {
                        ["command"] = "gardener-buy",
                        ["recipe"] = id, ["quantity"] = quantity,
                        ["boneCost"] = boneCost
                    }, offer);
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndVertical(); GUILayout.Space(6);
        }

        /// <summary>
        /// The summary uses the current quantity field, so it must match the quantity in the
        /// command.
        /// </summary>
        void Review(JObject command, JToken offer)
        {
            controls.Review(command, NpcShopControls.TradeSummary(offer, quantity), menu, session.State);
        }

        /// <summary>
        /// Opens the list only after busy is cleared in finally, because Send refuses to run while
        /// busy is set.
        /// </summary>
        async Task Recover()
        {
            if (busy) return;
            busy = true;
            try
            {
                await session.Reload();
                menu = null;
                message = session.Status;
            }
            finally { busy = false; }
            if (!session.Blocked) Open();
        }
    }
}
