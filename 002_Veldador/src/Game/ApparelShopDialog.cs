/*
 * Runs the shop dialog for one apparel display. Open asks the session to inspect the display's
 * product, takes the colour, cut, trim and fabric choices from the returned offer, and builds the
 * ordered option rows. Each frame, Update closes the dialog when the display or flow is gone or
 * the idle player has walked away, and lets a gamepad move between rows and cycle values. OnGUI
 * draws the same rows with buttons and a slider, and LateUpdate refreshes a harness, outfit or
 * item preview from the current choices. Buying takes two presses: the first opens a review and
 * the second sends the chosen design with the quoted total. ArmorItemGrid lays gear cards out in
 * one to three columns and returns the clicked id.
 */
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using static Veldador.UI.DialogTheme;

namespace Veldador.Game
{
    /// <summary>
    /// Closing always calls Destroy(this), which removes only this component; OnDestroy then frees
    /// the previews.
    /// </summary>
    public sealed class ApparelShopDialog : MonoBehaviour
    {
        /// <summary>
        /// The order here is the order Next cycles through, so right from "dog" gives "cat" and
        /// right again wraps to "dog".
        /// </summary>
        private static readonly string[] PetKinds = new[] { "dog", "cat" };
        /// <summary>
        /// Index 1 means baroque; DrawOption compares the chosen button with Finishes[1].
        /// </summary>
        private static readonly string[] Finishes = new[] { "Plain", "Baroque" };
        /// <summary>
        /// Holds "10%" to "100%", indexed by opacity / 10 - 1, so opacity 40 shows index 3, "40%".
        /// </summary>
        private static readonly string[] Opacities = Enumerable.Range(1, 10).Select(i => i * 10 + "%").ToArray();
        /// <summary>
        /// IsOpen relies on Unity's object truth test, so a destroyed dialog counts as closed.
        /// </summary>
        private static ApparelShopDialog current;
        public static bool IsOpen => current;
        private ApparelDisplay display;
        private GameFlow flow;
        private JObject offer;
        private string[] colors;
        private string color;
        private string status;
        /// <summary>
        /// This label doubles as the "no trim" value; Buy leaves trimColor out while it is
        /// selected.
        /// </summary>
        private string trim = "Match main colour";
        private readonly List<Option> options = new();
        private readonly DialogContentLayout layout = new();
        /// <summary>
        /// pending is true while a session command is in flight, confirm while the review is shown,
        /// and bought after a confirmed purchase.
        /// </summary>
        private bool pending, confirm, bought;
        /// <summary>
        /// Input on the frame the dialog opened is ignored, so the press that opened it is not read
        /// again.
        /// </summary>
        private int openedFrame;
        /// <summary>
        /// This is the gamepad's row. It is clamped wherever it is used, because the row count
        /// shrinks when the fabric is Plain.
        /// </summary>
        private int selectedOption;
        private string[] trims;
        private string previewTrim;
        private Vector2 scroll;
        private ShopItemPreview preview;
        private KeeperPagePreview fitting;
        private HarnessShopPreview harnessPreview;
        private string petKind = "dog"; private bool IsHarness => display && display.Product == "pet-harness";
        private string[] cuts; private string selectedCut, previewCut, previewColor;
        private string ItemName => IsHarness ? petKind == "dog" ? "Dog harness" : "Cat harness" : (string)offer["name"];
        /// <summary>
        /// Plain gives 0 and a missing fabric option gives -1, which is raised to 0, so both
        /// produce "Brown-0"; baroque at 40% produces "Brown-40".
        /// </summary>
        private string HarnessKey => color + "-" + Mathf.Max(0, SelectedOpacity);
        /// <summary>
        /// The baroque surcharge applies only when SelectedOpacity is positive. With price 50 and
        /// baroqueExtra 20, baroque gives 70 and plain gives 50.
        /// </summary>
        private int Total => (int)offer["price"] + (SelectedOpacity > 0 ? (int?)offer["baroqueExtra"] ?? 0 : 0);
        /// <summary>
        /// -1 means the offer has no fabric choice, 0 means Plain, and otherwise it is the baroque
        /// strength.
        /// </summary>
        private int SelectedOpacity => !fabricAvailable ? -1 : baroque ? opacity : 0;
        /// <summary>
        /// Always a multiple of ten from 10 to 100, whether set by the slider or by the gamepad.
        /// </summary>
        private int opacity = 40;
        /// <summary>
        /// The outfit preview's last rendered strength, compared in LateUpdate to decide whether to
        /// redraw.
        /// </summary>
        private int previewOpacity = -1;
        private GUIStyle sliderTitle, sliderValue;
        /// <summary>
        /// Returns the display label stored under a cut id in the offer's cuts object.
        /// </summary>
        private string xy(string id) => (string)offer["cuts"][id];
        private bool fabricAvailable, baroque; private int paid;
        /// <summary>
        /// The fields filled here stay null when the offer is missing, which leaves the dialog
        /// showing only a status. After the await, the destroyed-check stops a closed dialog from
        /// touching its state.
        /// </summary>
        internal async void Open(ApparelDisplay target, GameFlow owner)
        {
            current = this;
            openedFrame = Time.frameCount;
            // Setting pending keeps Update from auto-closing and from reading input until the
            // inspect reply arrives.
            display = target; flow = owner; status = "Checking the price…"; pending = true;
            try
            {
                JObject product = await flow.session.Command(new JObject { ["command"] = "apparel-inspect", ["sku"] = display.Product }, "workshop-command");
                if (!this) return;
                offer = product?["apparelOffer"] as JObject;
                colors = offer?["colors"]?.Values<string>().ToArray();
                // A harness starts in Brown when that colour is offered; anything else starts on
                // the first colour.
                color = IsHarness && (colors?.Contains("Brown") ?? false) ? "Brown" : colors?.FirstOrDefault();
                fabricAvailable = (bool?)offer?["baroqueAvailable"] ?? false;
                // The no-trim label is put in front of the server's trim colours, so it is the
                // first button.
                if (offer?["trimColors"] is JArray trimOptions) trims = new[] { "Match main colour" }.Concat(trimOptions.Values<string>()).ToArray();
                if (offer?["cuts"] is JObject cutOptions)
                {
                    cuts = cutOptions.Properties().Select(p => p.Name).ToArray();
                    // The player's current skirt style is preselected when the offer has it;
                    // otherwise the first cut is used.
                    selectedCut = (string)flow.session.State?["skirtStyle"];
                    if (!cuts.Contains(selectedCut)) selectedCut = cuts.First();
                }
                // A null colour means there is nothing to sell, so the session's own status
                // explains why.
                status = color == null ? flow.session.Status : null;
                if (IsHarness) options.Add(Option.Fits);
                if (cuts != null) options.Add(Option.Cut);
                options.Add(Option.Color);
                if (trims != null) options.Add(Option.Trim);
                // Fabric and Strength are added together and last, so dropping the final row hides
                // Strength alone.
                if (fabricAvailable) { options.Add(Option.Fabric); options.Add(Option.Strength); }
            }
            finally { pending = false; }
        }
        private async void Buy()
        {
            if (pending || bought) return;
            // Proximity is checked again here because the player may have moved since opening the
            // dialog.
            if (!display.Nearby(flow.player.transform.position)) { status = "Move closer to the display to confirm your purchase."; return; }
            pending = true; status = "Confirming purchase…";
            try
            {
                // The total is captured once, sent as the price, and reused as the paid amount.
                int quotedPrice = Total;
                var command = new JObject
                {
                    ["command"] = "apparel-buy", ["sku"] = display.Product, ["color"] = color, ["price"] = quotedPrice
                };
                if (IsHarness) command["petKind"] = petKind;
                if (cuts != null) command["skirtStyle"] = selectedCut;
                if (trims != null && trim != "Match main colour") command["trimColor"] = trim;
                if (fabricAvailable) command["fabricOpacity"] = SelectedOpacity;
                JObject after = await flow.session.Command(command, "workshop-command");
                if (!this) return;
                // A null reply means the server did not confirm the purchase.
                bought = after != null;
                if (bought) paid = quotedPrice;
                status = bought ? IsHarness ? color + " " + ItemName + " purchased. Fit your gems at the Lapidary table." : $"{color} {offer["name"]} added to inventory. Right-click to equip." : "Purchase not confirmed. " + flow.session.Status;
                // Both outcomes leave the review; after a failure the player is back to browsing.
                confirm = false;
            }
            finally { pending = false; }
        }
        private void Update()
        {
            // The walk-away close happens only when the dialog is idle with no status message, so
            // results and errors stay readable.
            if (!display || !flow || !flow.Entered || (!pending && !bought && status == null && !display.Nearby(flow.player.transform.position))) { Destroy(this); return; }
            if (pending || Time.frameCount == openedFrame) return;
            if (ControllerInput.CancelPressed)
            {
                // Cancel leaves the review first; a second cancel closes the dialog.
                if (confirm) confirm = false; else Destroy(this);
                return;
            }
            if (color == null || bought || !ControllerInput.Available || !ControllerInput.UsingController) return;
            // Interact does nothing while Unavailable reports a blocking reason.
            if (ControllerInput.Pressed(ControllerAction.Interact)) { if (Unavailable == null) ReviewOrBuy(); return; }
            if (confirm) return;
            var pad = Gamepad.current.dpad;
            int count = options.Count - (fabricAvailable && !baroque ? 1 : 0);
            int vertical = pad.down.wasPressedThisFrame ? 1 : pad.up.wasPressedThisFrame ? -1 : 0;
            // Clamps, steps and wraps. With 4 rows, pressing down on row 3 gives (3 + 1 + 4) % 4 =
            // 0.
            selectedOption = (Mathf.Min(selectedOption, count - 1) + vertical + count) % count;
            int direction = pad.right.wasPressedThisFrame ? 1 : pad.left.wasPressedThisFrame ? -1 : 0;
            if (direction != 0) switch (options[selectedOption])
                {
                    case Option.Fits:
                        // Adding values.Length before the modulo keeps a left step from index 0
                        // non-negative.
                        string Next(string[] values, string value)
                        { return values[(Array.IndexOf(values, value) + direction + values.Length) % values.Length]; }
                        petKind = Next(PetKinds, petKind);
                        break;
                    case Option.Cut: selectedCut = Next(cuts, selectedCut); break;
                    case Option.Color: color = Next(colors, color); break;
                    case Option.Trim: { trim = Next(trims, trim); } break;
                    // Either direction toggles between Plain and Baroque.
                    case Option.Fabric: baroque = !baroque; break;
                    // Steps in tens with wrap. 40 moving right gives (3 + 1 + 10) % 10 * 10 + 10 =
                    // 50; 100 moving right wraps to 10, and 10 moving left wraps to 100.
                    case Option.Strength: opacity = (opacity / 10 - 1 + direction + 10) % 10 * 10 + 10; break;
                }
        }
        /// <summary>
        /// Returns the first reason the purchase cannot go ahead, checked in order: harness already
        /// owned, too few coins, session blocked, save in progress. Returns null when nothing
        /// blocks.
        /// </summary>
        private string Unavailable
        {
            get
            {
                bool harnessOwned = IsHarness && flow.session.State?["petHarnesses"]?[petKind]?[HarnessKey] != null;
                if (harnessOwned) return "You already own this design for this pet.";
                // Missing coins count as 0. With a total of 70 and 50 coins, the message reads
                // "You need 20 more coins."
                if (((int?)flow.session.State?["coins"] ?? 0) < Total) return $"You need {Total - ((int?)flow.session.State?["coins"] ?? 0)} more coins.";
                if (flow.session.Blocked) return flow.session.Status;
                // The saving notice is suppressed while this dialog's own command is pending.
                return flow.session.IsWorking && !pending ? "Waiting for your Keeper to finish saving…" : null;
            }
        }
        private void ReviewOrBuy()
        {
            if (confirm) Buy();
            else { confirm = true; status = null; }
        }
        private void OnGUI()
        {
            using var lens = GraphicsPathDiagnostics.Gui(nameof(ApparelShopDialog), Event.current);
            if (!display || !flow) return;
            using var theme = Use();
            // Scales down, never up, to fit a 1100×700 reference, as the NPC shop dialogs do.
            float scale = Mathf.Min(1f, Screen.width / 1100f, Screen.height / 700f);
            // A scale below 1 shrinks everything; Left receives the screen size divided by the
            // scale so placement uses unscaled units. An 880×700 screen gives scale 0.8 and a
            // 1100-wide layout.
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            // Both styles are built on the first OnGUI call and reused afterwards.
            sliderTitle ??= new GUIStyle(Body);
            sliderValue ??= new GUIStyle(Body) { alignment = TextAnchor.MiddleRight, normal = { textColor = Gold } };
            string title = offer == null ? "Apparel" : ItemName;
            bool close = GameplayDialog.Begin(layout.Fit(GameplayDialog.Left(Screen.width / scale, Screen.height / scale, 560), title), title, !pending);
            if (color != null)
            {
                // The item card sits in a fixed area above the scrolling option rows.
                layout.BeginFixed();
                DrawItemCard();
                layout.EndFixed(0);
            }
            layout.Begin(ref scroll);
            if (color != null && !bought)
            {
                // The design can be changed only while browsing; the review keeps what was chosen.
                bool enabled = GUI.enabled; GUI.enabled = enabled && !pending && !confirm;
                // Strength is always last, so it drops out of the rows while the fabric is Plain,
                // as it does for gamepad navigation.
                int count = options.Count - (fabricAvailable && !baroque ? 1 : 0);
                for (int row = 0; row < count; row++)
                    DrawOption(options[row], ControllerInput.UsingController && row == Mathf.Min(selectedOption, count - 1));
                GUI.enabled = enabled;
            }
            layout.End();
            // The price, buttons and status sit in a fixed area below the scroll.
            layout.BeginFixed();
            if (color != null) DrawPurchase();
            if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, Small);
            layout.EndFixed(1);
            EndDialog();
            // Destroying happens after EndDialog, so every GUI group opened this pass is closed
            // first.
            if (close) Destroy(this);
        }
        /// <summary>
        /// Each row writes its choice straight back to the field, so mouse and gamepad edit the
        /// same state.
        /// </summary>
        private void DrawOption(Option option, bool focused)
        {
            // The gamepad's current row is drawn as a selected tile.
            GUILayout.BeginVertical(focused ? SelectedTile : Tile);
            switch (option)
            {
                case Option.Fits: petKind = Choose("Fits", PetKinds, petKind, kind => kind == "dog" ? "Dog" : "Cat"); break;
                case Option.Cut: selectedCut = Choose("Cut", cuts, selectedCut, xy); break;
                case Option.Color: color = Choose("Colour", colors, color); break;
                case Option.Trim: trim = Choose("Trim", trims, trim); break;
                case Option.Fabric: baroque = Choose("Fabric", Finishes, Finishes[baroque ? 1 : 0]) == Finishes[1]; break;
                case Option.Strength:
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Baroque strength", sliderTitle);
                    GUILayout.Label(Opacities[opacity / 10 - 1], sliderValue);
                    GUILayout.EndHorizontal();
                    // The slider steps through 10 to 100 percent in tens.
                    opacity = Mathf.RoundToInt(GUILayout.HorizontalSlider(opacity / 10, 1, 10)) * 10;
                    break;
            }
            GUILayout.EndVertical();
        }
        /// <summary>Draws one button per value, four to a row, and returns the value chosen.</summary>
        private static string Choose(string title, string[] values, string current, Func<string, string> label = null)
        {
            GUILayout.Label(title, Eyebrow);
            // Six values give one row of four buttons and one row of two.
            for (int start = 0; start < values.Length; start += 4)
            {
                GUILayout.BeginHorizontal();
                for (int i = start; i < Mathf.Min(values.Length, start + 4); i++)
                    if (GUILayout.Button(label == null ? values[i] : label(values[i]), values[i] == current ? Primary : Tab, GUILayout.Height(32)))
                        current = values[i];
                GUILayout.EndHorizontal();
            }
            return current;
        }
        private void DrawPurchase()
        {
            if (bought)
            {
                // After a purchase only the amount paid and a Close button are shown.
                DrawPrice("Paid", paid);
                if (GUILayout.Button("Close", Tab)) Destroy(this);
                return;
            }
            // The review shows the wallet beside the total.
            DrawPrice(confirm ? "Total" : "Price", Total, confirm ? (int?)flow.session.State?["coins"] ?? 0 : null);
            string reason = Unavailable;
            if (reason != null) GUILayout.Label(reason, Small);
            bool enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = enabled && !pending;
            // Back appears only during the review, and it stays usable even when a reason blocks
            // buying.
            if (confirm && GUILayout.Button("Back", Tab)) confirm = false;
            // The main button is disabled whenever Unavailable returns a reason.
            GUI.enabled = enabled && !pending && reason == null;
            if (GUILayout.Button(confirm ? $"Buy for {Total} coins" : "Review purchase", Primary)) ReviewOrBuy();
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            if (ControllerInput.UsingController)
                GUILayout.Label(confirm ? "A: buy · B: back" : "D-pad: choose · A: review · B: close", Small);
        }
        private void DrawItemCard()
        {
            GUILayout.BeginHorizontal(Card);
            // A harness gets 160×140, an item without cuts 100×100, and an item with cuts 126×168.
            Rect art = GUILayoutUtility.GetRect(IsHarness ? 160 : cuts == null ? 100 : 126, IsHarness ? 140 : cuts == null ? 100 : 168, GUILayout.ExpandWidth(false));
            // Only one preview is drawn, chosen in order: harness, then the fitted outfit, then
            // the flat item image.
            if (harnessPreview != null) GUI.DrawTexture(art, harnessPreview.Image, ScaleMode.ScaleToFit);
            else if (fitting) fitting.Draw(art);
            else if (preview != null) GUI.DrawTexture(art, preview.Image, ScaleMode.ScaleToFit);
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            GUILayout.Label(ItemName, Heading);
            if (cuts != null) GUILayout.Label((string)offer["cuts"][selectedCut], Body);
            // The strength is shown only for baroque.
            GUILayout.Label(baroque ? $"{color} · Baroque {opacity}%" : color, Body);
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        private static void DrawPrice(string label, int amount, int? wallet = null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Body, GUILayout.ExpandWidth(false));
            GUILayout.Label(HudInventoryExtras.Icon("coin"), GUILayout.Width(26), GUILayout.Height(26));
            GUILayout.Label(amount.ToString(), Body, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (wallet != null) GUILayout.Label($"You have {wallet.Value}", Body);
            GUILayout.EndHorizontal();
        }
        private void LateUpdate()
        {
            // Previews stop updating once the item is bought or when there is no colour.
            if (!display || !flow || bought || color == null) return;
            if (IsHarness)
            {
                harnessPreview ??= new();
                // The harness preview receives the current choices every frame.
                harnessPreview.Refresh(petKind, color, SelectedOpacity, flow.session.State);
                return;
            }
            if ((bool?)offer?["nativeApparel"] == true)
            {
                // The native fitting is rebuilt only when the cut, colour or trim has changed
                // since the last fitting.
                if (!(fitting && selectedCut == previewCut && color == previewColor && trim == previewTrim))
                {
                    if (!fitting) fitting = new GameObject("Shop outfit preview").AddComponent<KeeperPagePreview>();
                    fitting.TryOn(NativeShopFitting.State(flow.session.State, offer, color, trim, selectedCut));
                    previewCut = selectedCut; previewColor = color; previewTrim = trim;
                }
            }
            else if (cuts != null)
            {
                if (selectedCut != previewCut || color != previewColor || SelectedOpacity != previewOpacity)
                {
                    // The preview edits a deep copy, so dressing the model never changes the
                    // session's real state.
                    var state = (JObject)flow.session.State.DeepClone();
                    var colors = state["outfitColors"] as JObject ?? new JObject();
                    state["outfitColors"] = colors;
                    string armorId = (string)(state["equippedArmor"] as JObject)?["wardrobe"];
                    var under = armorId == null ? null : (state["armorItems"] as JObject)?[armorId]?["underOutfit"]?["colors"] as JObject;
                    // Colours under the equipped wardrobe armour are applied first; a null part
                    // removes that colour instead of setting it.
                    if (under != null) foreach (var part in under.Properties())
                        { if (part.Value.Type == JTokenType.Null) colors.Remove(part.Name); else colors[part.Name] = part.Value.DeepClone(); }
                    state["skirtStyle"] = selectedCut;
                    colors["dress"] = color;
                    colors["dressPattern"] = baroque ? "Damask" : "Original";
                    // Without a fabric choice this stores "-1".
                    colors["dressOpacity"] = SelectedOpacity.ToString();
                    colors["dressLace"] = "Original";
                    // For the dress sku the blouse also takes the main colour.
                    if ((string)offer["sku"] == "dress") colors["blouse"] = color;
                    if (!fitting) fitting = new GameObject("Shop outfit preview").AddComponent<KeeperPagePreview>();
                    fitting.TryOn(state);
                    previewCut = selectedCut; previewColor = color; previewOpacity = SelectedOpacity;
                }
            }
            else
            {
                // The flat preview is created once and then refreshed with the colour and
                // strength.
                preview ??= new(offer, EquipmentLabels.Female(flow.session.State));
                preview.Refresh(color, SelectedOpacity);
            }
        }
        private void OnDestroy()
        {
            harnessPreview?.Dispose();
            preview?.Dispose();
            if (fitting) Destroy(fitting.gameObject);
            // The static handle is cleared only if it still points here, so a newer dialog keeps
            // it.
            if (current == this) current = null;
        }
        /// <summary>
        /// These are listed in the same order Open adds the rows.
        /// </summary>
        private enum Option { Fits, Cut, Color, Trim, Fabric, Strength }
    }
    internal static class ArmorItemGrid
    {
        /// <summary>
        /// Returns the clicked item's id, or the incoming selection when nothing is clicked or the
        /// list is empty.
        /// </summary>
        internal static string Draw(ArmorPresentation.Item[] items, string selected, HudSnapshot model, float width, string recommended = null)
        {
            if (items.Length == 0) return selected;
            GUILayout.Space(8);
            const float gap = 22; const float minimum = 230;
            // Width 700 gives floor(722 / 230) = 3 columns of about 218.7 pixels each; width 400
            // gives a single column.
            int columns = Mathf.Clamp(Mathf.FloorToInt((width + gap) / minimum), 1, 3);
            float tileWidth = (width - gap * (columns - 1)) / columns;
            for (int start = 0; start < items.Length; start += columns)
            {
                float rowHeight = 0; int end = Mathf.Min(items.Length, start + columns);
                // Each row is as tall as its tallest card, so cards in a row line up.
                for (int i = start; i < end; i++) rowHeight = Mathf.Max(rowHeight, GearCard.For(items[i], model).Height(tileWidth));
                Rect row = GUILayoutUtility.GetRect(width, rowHeight, GUILayout.Width(width));
                for (int i = start; i < end; i++)
                {
                    ArmorPresentation.Item item = items[i]; Rect tile = new(row.x + (i - start) * (tileWidth + gap), row.y, tileWidth, rowHeight);
                    // An invisible button over the drawn card turns a click anywhere on the tile
                    // into a selection.
                    GearCard.For(item, model).Draw(tile, item.Id == selected); if (GUI.Button(tile, GUIContent.none, GUIStyle.none)) selected = item.Id;
                    // The recommendation tooltip is shown only while the pointer is over that
                    // item's tile during a repaint.
                    if (item.Id == recommended && Event.current.type == EventType.Repaint && tile.Contains(Event.current.mousePosition))
                        KeeperEquipmentTooltip.Hover(tile, "Recommended upgrade");
                }
                GUILayout.Space(22);
            }
            return selected;
        }
    }
}
