/*
 * Holds the shop dialog's controller focus and one pending trade review. Review stores a deep copy
 * of the payload together with the menu and state objects it was quoted against. Begin compares
 * those by reference each frame, cancels the review if either changed, and chooses a focus key
 * ending in ":review" or ":browse". DrawReview shows the summary with Back and Confirm, and a
 * confirm passes the stored command to the send callback through TakeCommand, which clears it.
 * Static helpers draw buttons, tabs, a quantity stepper and the trade summary text.
 */
using System;
using System.Linq;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    sealed class NpcShopControls
    {
        private readonly ControllerDialogFocus focus = new ControllerDialogFocus();
        private readonly DialogContentLayout reviewLayout = new DialogContentLayout();
        private JObject command;
        private object quotedMenu, quotedState;
        private string summary;
        private Vector2 reviewScroll;

        internal bool Reviewing => command != null;
        internal void Poll() => focus.Poll();
        internal void Reset() => focus.Reset();
        internal IDisposable Begin(string key, object menu, object state)
        {
            ValidateReview(menu, state);
            // A null key falls back to "list". The review check runs first so the suffix reflects
            // a review that was just cancelled.
            return focus.Begin((key ?? "list") + (Reviewing ? ":review" : ":browse"), menu);
        }
        internal void ValidateReview(object menu, object state)
        { if (Reviewing && (menu != quotedMenu || state != quotedState)) CancelReview(); }
        internal void Review(JObject payload, string description, object menu, object state)
        { command = (JObject)payload.DeepClone(); summary = description; quotedMenu = menu; quotedState = state; reviewScroll = Vector2.zero; focus.Reset(); }
        internal bool CancelReview()
        { if (!Reviewing) return false; command = null; summary = null; quotedMenu = quotedState = null; focus.Reset(); return true; }
        internal JObject TakeCommand(bool allowed)
        { if (!allowed || !Reviewing) return null; JObject result = command; CancelReview(); return result; }

        internal bool DrawReview(Rect available, string name, bool allowed, Action<JObject> send)
        {
            bool toggled = GameplayDialog.Begin(reviewLayout.Fit(available, name + " · Confirm trade", false), name + " · Confirm trade", true);
            reviewLayout.Begin(ref reviewScroll);
            GUILayout.Label(summary, DialogTheme.Body);
            reviewLayout.End();
            reviewLayout.BeginFixed();
            bool wasEnabled = GUI.enabled;
            // Back is forced enabled so the review can always be left. Confirm is enabled only
            // when the surrounding GUI was enabled and trading is allowed.
            GUI.enabled = true;
            bool back = Button("Back", DialogTheme.Tab);
            GUI.enabled = wasEnabled && allowed;
            bool trade = Button("Confirm trade", DialogTheme.Primary);
            GUI.enabled = wasEnabled;
            Hint();
            reviewLayout.EndFixed(1);
            DialogTheme.EndDialog();
            // Closing the dialog counts as Back and cancels the review. The method returns false
            // in every case.
            if (toggled || back)
                CancelReview();
            else if (trade)
            {
                JObject confirmed = TakeCommand(allowed);
                if (confirmed != null)
                    send(confirmed);
            }
            return false;
        }

        internal void Hint() { if (ControllerInput.UsingController) GUILayout.Label("D-pad: select · A: activate · B: back", DialogTheme.Small); }
        internal static bool Button(string label, params GUILayoutOption[] options) => QuestControllerActions.LayoutButton(label, GUI.skin.button, options);
        internal static bool Button(string label, GUIStyle style, params GUILayoutOption[] options) => QuestControllerActions.LayoutButton(label, style, options);
        internal static int Tabs(int selected, string[] labels)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++) if (Button(labels[i], selected == i ? DialogTheme.Primary : DialogTheme.Tab)) selected = i;
            GUILayout.EndHorizontal(); return selected;
        }
        internal static int Quantity(int value, int maximum)
        {
            // The value is clamped to the range 1 to max(1, maximum). With maximum 0 the value is
            // 1 and every button is disabled.
            value = Mathf.Clamp(value, 1, Mathf.Max(1, maximum));
            bool wasEnabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = wasEnabled && value > 1 && maximum > 0;
            if (Button("−", GUILayout.Width(38f), GUILayout.Height(32f))) value--;
            GUILayout.Label(value.ToString(), GUILayout.Width(36f), GUILayout.Height(32f));
            GUI.enabled = wasEnabled && value < maximum;
            if (Button("+", GUILayout.Width(38f), GUILayout.Height(32f))) value++;
            // Max shares the enabled state of "+", so it can be pressed only while the value is
            // below maximum.
            if (Button("Max", GUILayout.Width(56f), GUILayout.Height(32f))) value = maximum;
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
            return value;
        }

        internal static string TradeSummary(JToken offer, int quantity)
        {
            string name = (string)offer["name"] ?? (string)offer["id"];
            // Spicy offers with an ingredients object list each ingredient amount multiplied by
            // the quantity. For example, quantity 3 with {"salt": 2} gives "6 salt".
            if ((string)offer["kind"] == "spicy" && offer["ingredients"] is JObject recipe)
                return $"Prepare {quantity} × {name}\nUse " + string.Join(" · ", recipe.Properties().Select(property => $"{(int)property.Value * quantity} {property.Name}"));
            bool sale = (string)offer["id"] == "sell-meat";
            // The price falls back to boneCost and then 0, and the currency defaults to bones.
            // Only the id "sell-meat" is worded as a sale. For example, price 4 and quantity 3
            // gives "Pay 12 bones".
            int unit = (int?)(offer["price"] ?? offer["boneCost"]) ?? 0;
            string currency = (string)offer["currency"] ?? "bones";
            return (sale ? "Sell " : "Buy / exchange for ") + quantity + " × " + name + "\n" + (sale ? "Receive " : "Pay ") + (quantity * unit) + " " + currency;
        }
    }
}
