/*
 * Runs both Silas's salvage bench and a Keeper's moonshard recovery through one dialog. The two
 * modes differ only by whether npcId is set, which switches the command prefix, the texts and the
 * moonshard figures. Open requests the offer list, ApplyResult replaces offers, and Draw lets the
 * player pick a card. Trade then turns the chosen action into a confirmation handled by
 * NpcShopControls, whose confirm callback calls Send. The busy flag together with the session's
 * IsWorking and Blocked states keeps a second command from starting while one is in flight.
 */
using System.Threading.Tasks;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// The salvage bench and the moonshard recovery sink. Recovery commands carry npcId.
    internal sealed class SilasTrade
    {
        internal void PollController() { controls.Poll(); }
        /// <summary>
        /// Backing out happens in layers: first an open review is cancelled, then the selected item
        /// is cleared. It returns false when neither applies, so the caller can close the dialog.
        /// </summary>
        internal bool Back()
        {
            if (controls.CancelReview()) return true;
            if (pending == null) return false;
            pending = null; controls.Reset(); return true;
        }
        private readonly WorkshopSession session; private readonly string npcId;
        private JObject pending;
        private bool busy;
        private Vector2 scroll;
        private readonly string npcName = "Silas";
        private bool Recovery { get { return npcId != null; } }
        private string CommandPrefix { get { return Recovery ? "recovery-" : "salvage-"; } }
        public SilasTrade(WorkshopSession owner) { session = owner; }
        /// <param name="id">Recovery Keeper id, or null for Silas.</param>
        public SilasTrade(WorkshopSession owner, string id, string name)
        {
            session = owner; npcId = id; npcName = name;
        }
        public void Open() { Send(new JObject { ["command"] = CommandPrefix + "list" }); }
        /// <summary>
        /// Formats a reward object such as {"fiber":2,"leather":1} as "2 fiber · 1 cured leather".
        /// Anything that is not an object yields an empty string.
        /// </summary>
        internal static string Returns(JToken reward)
        {
            if (!(reward is JObject parts)) return "";
            return string.Join(" · ", System.Linq.Enumerable.Select(parts.Properties(),
                property => property.Value + " " + (property.Name == "leather" ? "cured leather" : property.Name)));
        }
        private async Task Send(JObject command)
        {
            if (busy || session.IsWorking || session.Blocked) return;
            busy = true; message = "Working with " + npcName + "…";
            if (Recovery) command["npcId"] = npcId;
            // The selection is captured before the await, so the result message describes the item
            // the command acted on even if the player picks another one meanwhile.
            JObject selected = pending;
            // Only sell and dismantle produce a result message; the list command maps to a null
            // verb.
            string verb = (string)command["command"] == CommandPrefix + "sell" ? "sell"
                : (string)command["command"] == CommandPrefix + "dismantle" ? "dismantle" : null;
            try { ApplyResult(await session.Command(command), selected, verb); }
            finally { busy = false; }
        }
        private void ApplyResult(JObject result, JObject selected, string verb)
        {
            // A failed command shows the session status and keeps the old offers and selection.
            if (result == null) { message = session.Status; return; }
            offers = result["salvageOffers"] as JArray ?? new JArray();
            message = verb == null || selected == null ? "" :
                (verb == "sell" ? "Sold " : "Dismantled ") + EquipmentLabels.Name(selected, EquipmentLabels.Female(session.State))
                + ". Received " + Returns(selected[verb]) + (Recovery ? " · " + selected["rawMoonshards"] + " raw moonshards" : "") + ".";
            // The selection carries over to the matching tradeId in the new list, and only if that
            // item is still unequipped; otherwise it becomes null.
            pending = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<JObject>(offers),
                item => (string)item["tradeId"] == (string)selected?["tradeId"] && !((bool?)item["equipped"] ?? false));
        }
        private readonly NpcShopControls controls = new NpcShopControls();
        private readonly DialogContentLayout layout = new DialogContentLayout();
        private JArray offers = new JArray();
        private string message = "";
        // Fixed header above a scrolled viewport holding only the offer cards.
        public bool Draw(Rect available)
        {
            // While a review is open, the whole dialog is replaced by the confirmation view. Its
            // confirm button is enabled only when no command is running and the session is not
            // blocked.
            using (controls.Begin((string)pending?["tradeId"], offers, session.State)) {
            if (controls.Reviewing)
            {
                return controls.DrawReview(available, npcName,
                    !busy && !session.IsWorking && !session.Blocked, command => { Send(command); });
            }
            string title = Recovery ? npcName + "’s Armor Recovery" : "Silas’s Salvage";
            Rect rect = layout.Fit(available, title);
            // The incoming GUI.enabled state is saved here and restored before EndDialog, so
            // disabling controls inside the dialog does not leak to the caller.
            bool guiEnabled = GUI.enabled;
            bool open = GameplayDialog.Begin(rect, title, !busy, true);
            layout.BeginFixed();
            GUILayout.Label(Recovery ? "Recover materials and raw moonshards from spare armor." : "Choose an item below, then sell it or dismantle it here.", DialogTheme.Body);
            // A missing or non-object inventory counts as null, so each material shows 0.
            if (!(session.State?["inventory"] is JObject cache)) cache = null;
            GUILayout.Label($"{(int?)session.State?["coins"] ?? 0} coins · {(int?)cache?["fiber"] ?? 0} fiber · {(int?)cache?["leather"] ?? 0} cured leather",
                DialogTheme.Small);
            if (Recovery) GUILayout.Label($"{(int?)session.State?["moonshards"] ?? 0} raw moonshards in your bag", DialogTheme.Small);
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Body);
            GUI.enabled = guiEnabled && !busy && !session.IsWorking;
            if (session.Blocked) {
                GUILayout.Label(session.Status, DialogTheme.Body);
                // When the session is blocked, the selection panel is replaced by a reload option
                // that runs Recover.
                if (NpcShopControls.Button("Reload server save")) _ = Recover();
            } else {
                string action = SalvageSelectionPanel.Draw(pending, Recovery,
                    EquipmentLabels.Female(session.State));
                if (action != null) Trade(action);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Items in your bag", DialogTheme.Eyebrow);
            GUILayout.FlexibleSpace();
            GUI.enabled &= !session.Blocked;
            if (NpcShopControls.Button("Refresh items", GUILayout.Width(142), GUILayout.Height(26))) Open();
            GUILayout.EndHorizontal();
            layout.EndFixed(0);
            // The quest marker position is taken before the list is laid out. It is then passed to
            // RevealCurrent together with the list's size, so the scroll can be adjusted
            // afterwards.
            int markerDepth = QuestControllerActions.Position;
            layout.Begin(ref scroll);
            GUI.enabled = guiEnabled && !busy && !session.IsWorking && !session.Blocked;
            // Cards are laid out at least 180 pixels wide, otherwise 58 pixels narrower than the
            // dialog.
            DrawOffers(Mathf.Max(180, rect.width - 58));
            layout.End();
            QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, markerDepth);
            layout.BeginFixed();
            controls.Hint();
            layout.EndFixed(1);
            GUI.enabled = guiEnabled;
            DialogTheme.EndDialog();
            return open;
            }
        }
        private void Trade(string action)
        {
            // A request is ignored when no item is selected, the item is protected, the action is
            // unknown, or a sale is attempted in recovery mode.
            if (pending == null || (bool?)pending["protected"] == true
                || ((action != "sell" && action != "dismantle")
                || (Recovery && action == "sell"))) return;
            controls.Review(new JObject {
                    ["command"] = CommandPrefix + action, ["tradeId"] = pending["tradeId"]?.DeepClone(),
                    ["quote"] = pending["quote"]?.DeepClone()
                }, (action == "sell" ? "Sell" : "Dismantle") + " 1 × "
                + EquipmentLabels.Name(pending, EquipmentLabels.Female(session.State))
                + "\nReceive " + Returns(pending[action])
                + (Recovery ? " · " + pending["rawMoonshards"] + " raw moonshards" : "")
                + "\nThis permanently removes one item.", offers, session.State);
        }
        private async Task Recover()
        {
            if (busy) return; busy = true;
            try { await session.Reload(); } finally { busy = false; }
            // A reload discards the selection and the offers. The list is fetched again only if
            // the session is no longer blocked; otherwise the status is shown.
            pending = null; offers = new JArray();
            if (!session.Blocked) Open(); else message = session.Status;
        }
        private void DrawOffers(float width)
        {
            // Equipped items are hidden from the cards, and the selection changes only when a card
            // returns a new choice.
            JObject[] available = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<JObject>(offers),
                item => !((bool?)item["equipped"] ?? false)));
            if (available.Length == 0 && !busy) GUILayout.Label(Recovery
                ? "No unequipped armor containing moonshards. Unequip a piece to recover it."
                : "No unequipped armor to trade.", DialogTheme.Body);
            JObject next = SalvageArmorCards.Draw(available, width, (string)pending?["tradeId"],
                EquipmentLabels.Female(session.State));
            if (next != null) pending = next;
        }
    }
}
