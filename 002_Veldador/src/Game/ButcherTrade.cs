/*
 * Draws the Butcher dialog with IMGUI from a menu the server returns, and sends list, trade and
 * reload commands through the workshop session. Send and Recover set busy while they await, and
 * Draw disables actions during that time or when canAct fails. Offers are split by tab into
 * selling, buying, other meat exchanges and spicy meals. Choosing an offer and confirming it hands
 * a trade command to NpcShopControls for review, whose confirm callback then sends it.
 */
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Renders the Butcher's trade menu from the server's response.</summary>
    internal sealed class ButcherTrade
    {
        private readonly NpcShopControls controls = new NpcShopControls();
        internal void PollController() => controls.Poll();
        /// <summary>
        /// Steps back one level, first out of a review and then out of a chosen offer; false means
        /// there was nothing to undo.
        /// </summary>
        internal bool Back()
        {
            if (controls.CancelReview()) return true;
            if (selected == null) return false;
            selected = null; quantity = 1; controls.Reset();
            return true;
        }
        private static readonly string[] Tabs = {
            "Sell Meat", "Buy Meat", "Meat for food", "Spicy meals" };
        private readonly WorkshopSession session;
        private readonly string npcId, npcName;
        private readonly System.Func<bool> canAct;
        private JObject menu;
        /// <summary>
        /// pendingTab holds a tab click until the next Layout event; -1 means none.
        /// </summary>
        private int tab, quantity = 1, pendingTab = -1;
        private string selected, message = "";
        private bool busy;
        private Vector2 scroll;
        private readonly DialogContentLayout layout = new DialogContentLayout();
        private float contentWidth;

        public ButcherTrade(WorkshopSession session, string id, string name,
                            System.Func<bool> canAct)
        { this.session = session; npcId = id; npcName = name; this.canAct = canAct; }

        public void Open() => _ = Send(new JObject { ["command"] = "butcher-list" });

        private async Task Send(JObject command)
        {
            // Ignored while another request is in flight, when canAct is false or while the
            // session is working.
            if (busy || !canAct() || session.IsWorking) return;
            busy = true; command["npcId"] = npcId; message = "Speaking with " + npcName + "…";
            try
            {
                JObject response = await session.Command(command, "workshop-command");
                // Every reply replaces the menu, and a failed one leaves it null so no offers are
                // drawn.
                menu = response?["butcher"] as JObject;
                // Only a trade reply shows the completion message; a list reply clears it.
                message = response == null ? session.Status :
                    (string)command["command"] == "butcher-trade" ? "Trade complete. Progress saved." : "";
                quantity = 1;
            }
            finally { busy = false; }
        }

        public bool Draw(Rect available)
        {
            // Applying the tab change at Layout keeps the Layout and Repaint passes of one frame
            // drawing the same controls; selection, quantity and scroll reset with it.
            if (Event.current.type == EventType.Layout && pendingTab >= 0)
            { tab = pendingTab; pendingTab = -1; selected = null; quantity = 1;
              scroll = Vector2.zero; controls.Reset(); }
            // The scope key combines tab and selection, for example "1:buy-meat".
            using (controls.Begin(tab + ":" + selected, menu, session.State))
            {
                // While a trade awaits confirmation, only the review is drawn, and confirming
                // sends the stored command.
                if (controls.Reviewing)
                    return controls.DrawReview(available, npcName, !busy && canAct() && !session.IsWorking && !session.Blocked,
                        c => _ = Send(c));
                contentWidth = available.width - 40f;
                string title = npcName + " · Butcher"; bool open = GameplayDialog.Begin(layout.Fit(available, title, false), title, !busy, true);
                layout.BeginFixed();
                GUILayout.Label("Buy and sell Meat, or exchange it for a prepared meal.", DialogTheme.Body);
                GUILayout.Label($"Meat: {(int?)session.State?["inventory"]?["meat"] ?? 0}    Coins: {(int?)session.State?["coins"] ?? 0}", DialogTheme.Eyebrow);
                bool enabled = GUI.enabled; GUI.enabled = enabled && !busy && !session.IsWorking && canAct();
                int nextTab = NpcShopControls.Tabs(tab, Tabs);
                if (nextTab != tab) pendingTab = nextTab;
                GUI.enabled = enabled;
                layout.EndFixed(0);
                int row = QuestControllerActions.Position; layout.Begin(ref scroll);
                GUI.enabled = enabled && !busy && !session.IsWorking && canAct() && !session.Blocked;
                if (menu?["offers"] is JArray offers)
                    foreach (JToken entry in offers)
                    {
                        string id = (string)entry["id"]; string kind = (string)entry["kind"];
                        // Tab 0 shows only sell-meat, tab 1 only buy-meat, tab 2 every other
                        // non-spicy offer and tab 3 only spicy ones.
                        bool shown = tab == 3 ? kind == "spicy" : kind != "spicy" && (tab == 0 ? id == "sell-meat"
                            : tab == 1 ? id == "buy-meat" : id != "sell-meat" && id != "buy-meat");
                        if (shown) DrawOffer(entry);
                    }
                GUI.enabled = enabled;
                if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Small);
                layout.End();
                QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, row);

                layout.BeginFixed();
                GUI.enabled = enabled && !busy && !session.IsWorking;
                // A blocked session offers a reload of the server save instead of a menu refresh.
                if (session.Blocked)
                {
                    GUILayout.Label(session.Status, DialogTheme.Small);
                    if (NpcShopControls.Button("Reload server save")) _ = Recover();
                }
                else if (NpcShopControls.Button("Refresh menu", GUILayout.Width(130))) Open();
                GUI.enabled = enabled;
                controls.Hint();
                layout.EndFixed(1);
                DialogTheme.EndDialog();
                return open;
            }
        }

        private void DrawOffer(JToken offer)
        {
            // Spicy meals are drawn by SpicyFoodTradeCard, which shares the selection and quantity
            // by reference.
            if ((string)offer["kind"] == "spicy")
            { SpicyFoodTradeCard.Draw(offer, session.State, "butcher", contentWidth, ref selected, ref quantity,
                command => Review(command, offer)); return; }
            string id = (string)offer["id"], currency = (string)offer["currency"];
            int price = (int)offer["price"], max = (int)offer["maximum"];
            bool sell = id == "sell-meat";
            GUILayout.BeginVertical(selected == id ? DialogTheme.SelectedTile : DialogTheme.Tile);
            GUILayout.BeginHorizontal();
            HudArt.Icon(GUILayoutUtility.GetRect(44, 44, GUILayout.Width(44)), (string)offer["icon"]);
            GUILayout.BeginVertical();
            GUILayout.Label((string)offer["name"], DialogTheme.Heading);
            GUILayout.Label($"{(sell ? "Receive" : "Pay")} {price} {currency} each", DialogTheme.Body);
            if (offer["limit"] != null)
            {
                GUILayout.Label($"Carrying {offer["owned"]} / {offer["limit"]} · {offer["reserved"]} reserved for cooking", DialogTheme.Small);
                GUILayout.Label($"Restores {(float)offer["healing"] * 100f:0}% health · {offer["cooldown"]}s shared cooldown", DialogTheme.Small);
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // An offer with a maximum of zero cannot be chosen or traded.
            bool enabled = GUI.enabled; GUI.enabled &= max > 0;
            if (selected != id)
            {
                if (NpcShopControls.Button(max > 0 ? "Choose" : "Not enough funds or bag space")) { selected = id; quantity = 1; }
            }
            else
            {
                quantity = NpcShopControls.Quantity(quantity, max);
                string action = sell ? "Sell" : (id == "buy-meat" ? "Buy" : "Exchange");
                // The total is quantity times unit price, so 3 at 4 coins reads "Buy 3 · pay 12
                // coins", and the offer's quote is sent back unchanged with the trade.
                if (NpcShopControls.Button($"{action} {quantity} · {(sell ? "receive" : "pay")} {quantity * price} {currency}", DialogTheme.Primary))
                    Review(new JObject { ["command"] = "butcher-trade", ["offer"] = id, ["quantity"] = quantity, ["quote"] = offer["quote"] }, offer);
            }
            GUI.enabled = enabled;
            GUILayout.EndVertical();
            GUILayout.Space(6);
        }

        private void Review(JObject command, JToken offer)
        { controls.Review(command, NpcShopControls.TradeSummary(offer, quantity), menu, session.State); }
        private async Task Recover()
        {
            if (busy) return; busy = true;
            try { await session.Reload(); menu = null; message = session.Status; }
            finally { busy = false; }
            // This runs after finally has cleared busy, so the Send started by Open is not refused
            // as busy.
            if (!session.Blocked) Open();
        }
    }
}
