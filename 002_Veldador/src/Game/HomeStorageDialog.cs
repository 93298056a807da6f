/*
 * Draws the home storage dialog and keeps a selection of items to move between the player's bag
 * and the private cabinet. The view is a JSON object whose "bag" and "stored" arrays hold rows
 * with a key, quantity, maximum and optional armor data. Each row click and "Select all" press is
 * queued in afterDraw and applied to HomeStorageSelection only after the frame's drawing ends.
 * When exactly one row is selected, the footer lets the player edit its quantity. The transfer
 * callback receives "storage-list", "storage-deposit-many" or "storage-withdraw-many" together
 * with the selection's payload.
 */
using System.Linq;
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game {
    /// <summary>Shows your main home's private keeper cabinet and transfer actions.</summary>
    internal sealed class HomeStorageDialog {
        private readonly DialogContentLayout layout = new DialogContentLayout();
        private Vector2 scroll;
        private readonly ControllerDialogFocus controller = new ControllerDialogFocus();
        private readonly HomeStorageSelection selection = new HomeStorageSelection();
        /// <summary>
        /// Quantity text box contents; kept as a string so partial or invalid input survives
        /// between frames.
        /// </summary>
        private string amount = "1";
        /// <summary>
        /// Key of the row whose quantity is being edited; when the single selected row changes, the
        /// text box is reloaded from the selection.
        /// </summary>
        private string detailKey;
        /// <summary>
        /// Compared by reference, so only a new view object triggers reconciling the selection.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject previousView;
        private bool female;
        private GUIStyle rowStyle, selectedStyle, rowDetail, footerButton, footerPrimary;
        /// <summary>
        /// Selection change queued during drawing and run once the dialog has finished drawing.
        /// </summary>
        private System.Action afterDraw;

        internal void PollController() { controller.Poll(); }

        /// <summary>
        /// Restores the dialog to its first-open state, forgetting the last view so the next Draw
        /// reconciles again.
        /// </summary>
        public void Reset() {
            controller.Reset();
            ClearSelection();
            scroll = Vector2.zero;
            previousView = null;
        }

        /// <summary>
        /// Empties the selection and returns the quantity box to its default of "1".
        /// </summary>
        public void ClearSelection() { selection.Clear(); detailKey = null; amount = "1"; }

        /// <summary>
        /// Returns the result of GameplayDialog.Begin, and also runs any queued selection change
        /// before returning.
        /// </summary>
        public bool Draw(Newtonsoft.Json.Linq.JObject view, string message, bool busy, System.Action<string, Newtonsoft.Json.Linq.JArray> transfer, bool blocked, System.Action reload, bool female = false) {
            this.female = female;
            // A fresh view may drop rows or lower maximums, so the selection is trimmed to it and
            // quantity editing restarts.
            if (!ReferenceEquals(previousView, view)) { selection.Reconcile(view); previousView = view; detailKey = null; }
            using (controller.Begin("storage", view)) {
                bool opened;
                using (DialogTheme.Use()) {
                    // Styles are created once, on the first draw inside the theme, and reused
                    // afterwards.
                    rowStyle = rowStyle ?? new GUIStyle(GUI.skin.button);
                    selectedStyle = selectedStyle ?? new GUIStyle(DialogTheme.Primary);
                    rowDetail = rowDetail ?? new GUIStyle(DialogTheme.Small) { alignment = TextAnchor.UpperLeft };
                    footerButton = footerButton ?? new GUIStyle(GUI.skin.button) { wordWrap = false, padding = new RectOffset(12, 12, 6, 6) };
                    footerPrimary = footerPrimary ?? new GUIStyle(DialogTheme.Primary) { wordWrap = false, padding = new RectOffset(12, 12, 6, 6) };
                    var previousMatrix = GUI.matrix;
                    const float kReferenceWidth = 1250f, kReferenceHeight = 720f, kMinimumWidth = 710f;
                    // Shrinks the dialog only, never enlarges it: a 1000×720 screen gives min(1,
                    // 0.8, 1) = 0.8.
                    float scale = Mathf.Min(1f, Screen.width / kReferenceWidth, Screen.height / kReferenceHeight);
                    GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                    // The screen size is divided by the scale so the layout works in unscaled
                    // units that the matrix then shrinks.
                    Rect dialog = layout.Fit(GameplayDialog.Left(Screen.width / scale, Screen.height / scale, kMinimumWidth, float.MaxValue), null, false);
                    opened = GameplayDialog.Begin(dialog, "Your home · Storage cabinet", !busy, true);
                    layout.Begin(ref scroll);
                    if (view != null) GUILayout.Label(string.Format("{0} / {1} cabinet spaces · Private to this Keeper", view["used"], view["capacity"]), DialogTheme.Small);
                    if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Body);
                    if (blocked && QuestControllerActions.LayoutButton("Reload server save", GUI.skin.button)) reload();
                    // Disables every list control while a request is in flight; restored right
                    // after the columns.
                    GUI.enabled = !busy;
                    if (view == null) {
                        if (QuestControllerActions.LayoutButton("Load cabinet", GUI.skin.button)) transfer("storage-list", null);
                    } else {
                        GUILayout.BeginHorizontal();
                        // Each column takes half of the dialog width less 70, e.g. a 710-wide
                        // dialog gives two 320-wide columns.
                        Column("Your bag", view["bag"] as Newtonsoft.Json.Linq.JArray, true, (dialog.width - 70f) / 2f);
                        Column("Your cabinet", view["stored"] as Newtonsoft.Json.Linq.JArray, false, (dialog.width - 70f) / 2f);
                        GUILayout.EndHorizontal();
                    }
                    GUI.enabled = true;
                    layout.End();
                    controller.Reveal(ref scroll, GUILayoutUtility.GetLastRect().height);
                    layout.BeginFixed();
                    Footer(view, busy, transfer);
                    controller.Hint();
                    layout.EndFixed(1);
                    GUILayout.EndArea();
                    // Restores the matrix saved before scaling so later GUI code is not shrunk.
                    GUI.matrix = previousMatrix;
                    GUI.enabled = true;
                }
                // Taken and cleared before invoking, so an action queues at most once and is not
                // rerun on the next frame.
                System.Action deferred = afterDraw;
                afterDraw = null;
                deferred?.Invoke();
                return opened;
            }
        }

        /// <summary>
        /// Shows quantity editing for one selected row, a summary for several, or a hint for none,
        /// then the move, Clear and Refresh buttons.
        /// </summary>
        private void Footer(Newtonsoft.Json.Linq.JObject view, bool busy, System.Action<string, Newtonsoft.Json.Linq.JArray> transfer) {
            var row = selection.Single(view);
            bool valid = selection.Count > 0;
            if (row != null) {
                string key = (string)row["key"];
                // Only resets the text when the edited row changes, so typing is not overwritten
                // every frame.
                if (key != detailKey) { detailKey = key; amount = selection.Quantity(key).ToString(); }
                GUILayout.Label(EquipmentLabels.RowName(row, female), DialogTheme.Heading);
                if (row["armor"] is Newtonsoft.Json.Linq.JObject armor) Armor(armor);
                // A missing maximum counts as 0, which leaves no valid quantity.
                int maximum = (int?)row["maximum"] ?? 0;
                GUILayout.BeginHorizontal();
                GUILayout.Label("Quantity", GUILayout.Width(62f));
                GUI.enabled = !busy;
                amount = GUILayout.TextField(amount, 4, GUILayout.Width(62f));
                // Unparseable text yields 0, which disables "−" but still lets "+" step to 1.
                int.TryParse(amount, out int parsed);
                // "−" needs more than 1 and "+" needs less than the maximum; with maximum 5 and
                // text "5", only "−" and "Max" are active.
                GUI.enabled = !busy && parsed > 1;
                if (QuestControllerActions.LayoutButton("−", GUI.skin.button, GUILayout.Width(30f))) amount = (parsed - 1).ToString();
                GUI.enabled = !busy && parsed < maximum;
                if (QuestControllerActions.LayoutButton("+", GUI.skin.button, GUILayout.Width(30f))) amount = (parsed + 1).ToString();
                GUI.enabled = !busy;
                if (QuestControllerActions.LayoutButton("Max", GUI.skin.button, GUILayout.Width(52f))) amount = maximum.ToString();
                // Several rows selected keeps the earlier Count > 0 result; a single row needs a
                // quantity between 1 and its maximum.
                valid = int.TryParse(amount, out int chosen) && chosen > 0 && chosen <= maximum;
                // Writes the edited quantity straight into the selection, so the move button sends
                // it.
                if (valid) selection.Set(key, chosen, maximum);
                GUI.enabled = true;
                GUILayout.Label(string.Format("Up to {0}", maximum), DialogTheme.Small);
                GUILayout.EndHorizontal();
                if (!valid) GUILayout.Label(string.Format("Enter a quantity from 1 to {0}.", maximum), DialogTheme.Small);
            } else if (selection.Count > 0) {
                detailKey = null;
                GUILayout.Label(string.Format("{0} items selected", selection.Count), DialogTheme.Heading);
                GUILayout.Label("Moves the selected quantities shown in the list.", DialogTheme.Small);
            } else {
                GUILayout.Label("Check items to move. Select one item to adjust its quantity.", DialogTheme.Body);
            }
            GUILayout.BeginHorizontal();
            GUI.enabled = !busy && valid;
            // The selection's side picks the direction: bag rows are stored and cabinet rows are
            // withdrawn.
            string moveLabel = selection.FromBag ? string.Format("Store selected ({0}) →", selection.Count) : string.Format("← Withdraw selected ({0})", selection.Count);
            // Sized to the label text so the changing count does not clip.
            float moveWidth = Mathf.Ceil(footerPrimary.CalcSize(new GUIContent(moveLabel)).x) + 8f;
            if (QuestControllerActions.LayoutButton(moveLabel, footerPrimary, GUILayout.Width(moveWidth), GUILayout.Height(34f))) {
                transfer(selection.FromBag ? "storage-deposit-many" : "storage-withdraw-many", selection.Payload());
            }
            GUILayout.FlexibleSpace();
            GUI.enabled = !busy && selection.Count > 0;
            float clearWidth = Mathf.Max(72f, Mathf.Ceil(footerButton.CalcSize(new GUIContent("Clear")).x) + 8f);
            // Deferred like the row clicks so the selection is not emptied while the footer is
            // still drawing.
            if (QuestControllerActions.LayoutButton("Clear", footerButton, GUILayout.Width(clearWidth), GUILayout.Height(34f))) afterDraw = ClearSelection;
            GUI.enabled = !busy;
            float refreshWidth = Mathf.Max(96f, Mathf.Ceil(footerButton.CalcSize(new GUIContent("Refresh")).x) + 8f);
            if (QuestControllerActions.LayoutButton("Refresh", footerButton, GUILayout.Width(refreshWidth), GUILayout.Height(34f))) transfer("storage-list", null);
            GUILayout.EndHorizontal();
            GUI.enabled = true;
        }

        /// <summary>
        /// Lists one side's rows under a heading, with a "Select all" button that replaces the
        /// whole selection with that side.
        /// </summary>
        private void Column(string title, Newtonsoft.Json.Linq.JArray rows, bool bag, float width) {
            GUILayout.BeginVertical(GUILayout.Width(width));
            GUILayout.Label(title, DialogTheme.Heading);
            bool enabled = GUI.enabled;
            // Enabled only when some row has a positive maximum; a null array compares as false.
            GUI.enabled = enabled && rows?.OfType<Newtonsoft.Json.Linq.JObject>().Any(r => (int?)r["maximum"] > 0) == true;
            if (QuestControllerActions.LayoutButton("Select all", GUI.skin.button, GUILayout.Height(24f))) afterDraw = () => { selection.All(rows, bag); detailKey = null; };
            GUI.enabled = enabled;
            // Only JObject entries are drawn; other tokens in the array are skipped.
            if (rows == null || rows.Count == 0) GUILayout.Label("Empty", DialogTheme.Small);
            else foreach (Newtonsoft.Json.Linq.JObject row in rows.OfType<Newtonsoft.Json.Linq.JObject>()) Row(row, bag, width);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws a row as a full-width button with a manual checkbox, icon, name and detail line
        /// laid over it.
        /// </summary>
        private void Row(Newtonsoft.Json.Linq.JObject row, bool bag, float width) {
            string key = (string)row["key"];
            bool selected = selection.Contains(key, bag);
            var armor = row["armor"] as Newtonsoft.Json.Linq.JObject;
            string name = EquipmentLabels.RowName(row, female) + "  ×" + row["quantity"];
            // Armor rows show level and armor value; one material key has a fixed caption; all
            // others start empty.
            string detail = armor != null ? string.Format("Level {0} · Armor {1}", ArmorPresentation.RequiredLevel(armor), armor["armor"]) : key == "material:leatherVest" ? "Level 1 · Crafted top hat" : "";
            if ((bool?)row["equipped"] == true) detail += (detail.Length > 0 ? " · " : "") + "Equipped";
            if (selected) detail += (detail.Length > 0 ? " · " : "") + "Selected: " + selection.Quantity(key);
            // Leaves 76 units for checkbox and icon, e.g. width 320 gives 244, never below 60.
            float contentWidth = Mathf.Max(60f, width - 76f);
            float hName = DialogTheme.Body.CalcHeight(new GUIContent(name), contentWidth), hDetail = detail.Length == 0 ? 0f : DialogTheme.Small.CalcHeight(new GUIContent(detail), contentWidth);
            // Row height fits the wrapped name plus detail with padding, at least 52.
            Rect rect = GUILayoutUtility.GetRect(width, Mathf.Max(52f, hName + hDetail + 14f));
            bool enabled = GUI.enabled;
            // Rows with no movable quantity cannot be clicked.
            GUI.enabled = enabled && (int?)row["maximum"] > 0;
            // The id is prefixed with the side, so the same key in both columns yields distinct
            // ids.
            if (QuestControllerActions.Button(rect, GUIContent.none, selected ? selectedStyle : rowStyle, (bag ? "bag:" : "stored:") + key)) {
                afterDraw = () => { selection.Toggle(row, bag); detailKey = null; };
            }
            // The checkbox is only painted on Repaint; it takes no input, since the row button
            // handles clicks.
            if (Event.current.type == EventType.Repaint) GUI.skin.toggle.Draw(new Rect(rect.x + 6f, rect.center.y - 9f, 18f, 18f), GUIContent.none, false, false, selected, false);
            Texture2D icon = HudInventoryExtras.Icon(HudInventoryExtras.IconId(key, armor));
            if (icon != null) GUI.DrawTexture(new Rect(rect.x + 28f, rect.center.y - 17f, 34f, 34f), icon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(rect.x + 68f, rect.y + 7f, contentWidth, hName), name, DialogTheme.Body);
            if (detail.Length > 0) GUI.Label(new Rect(rect.x + 68f, rect.y + 7f + hName, contentWidth, hDetail), detail, rowDetail);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Adds the armor summary and one line per socket holding a moonshard name.
        /// </summary>
        private void Armor(Newtonsoft.Json.Linq.JObject item) {
            GUILayout.Label(string.Format("Level {0} · Armor {1} · {2}",
                ArmorPresentation.RequiredLevel(item), item["armor"], EquipmentLabels.Slot((string)item["slot"], female)), DialogTheme.Small);
            // Sockets whose moonshard is not a JSON string are skipped; a missing rank shows as 1.
            foreach (Newtonsoft.Json.Linq.JObject socket in ArmorPresentation.Sockets(item).Where(s => s?["moonshard"]?.Type == Newtonsoft.Json.Linq.JTokenType.String))
                GUILayout.Label(string.Format("Fitted moonshard: {0} · Rank {1}", socket["moonshard"], (int?)socket["rank"] ?? 1), DialogTheme.Small);
        }
    }

    /// <summary>The client's independent multi-item storage selection.</summary>
    internal sealed class HomeStorageSelection {
        /// <summary>
        /// Item key to quantity to move; holds at most 500 entries when filled through Toggle or
        /// All.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> quantities = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Side the selection belongs to; keys from the other column are never mixed in.
        /// </summary>
        public bool FromBag { get; private set; } = true;
        public int Count { get { return quantities.Count; } }
        /// <summary>
        /// Requires a matching side, so a key present in both columns shows as selected in only
        /// one.
        /// </summary>
        public bool Contains(string key, bool bag) { return bag == FromBag && quantities.ContainsKey(key); }
        public int Quantity(string key) { return quantities.TryGetValue(key, out int quantity) ? quantity : 0; }
        public void Clear() { quantities.Clear(); }
        /// <summary>
        /// Clicking a row on the other side starts a new selection there; otherwise the row
        /// toggles, starting at its full maximum.
        /// </summary>
        public void Toggle(Newtonsoft.Json.Linq.JObject row, bool bag) {
            if (((int?)row["maximum"] ?? 0) <= 0) return;
            if (FromBag != bag) { Clear(); FromBag = bag; }
            string key = (string)row["key"];
            // Remove runs first, so deselecting still works when 500 entries are held.
            if (!quantities.Remove(key) && quantities.Count < 500) quantities[key] = (int)row["maximum"];
        }
        /// <summary>
        /// Replaces the selection with up to the first 500 movable rows of one side, each at its
        /// maximum.
        /// </summary>
        public void All(Newtonsoft.Json.Linq.JArray rows, bool bag) {
            Clear(); FromBag = bag;
            foreach (Newtonsoft.Json.Linq.JObject row in (rows ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>().Where(r => (int?)r["maximum"] > 0).Take(500))
                quantities[(string)row["key"]] = (int)row["maximum"];
        }
        /// <summary>
        /// Ignores keys not already selected and quantities outside 1..maximum.
        /// </summary>
        public void Set(string key, int quantity, int maximum) { if (quantities.ContainsKey(key) && quantity > 0 && quantity <= maximum) quantities[key] = quantity; }
        /// <summary>
        /// Returns the selected row only when exactly one key is held and it is still in the view.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Single(Newtonsoft.Json.Linq.JObject view) { return Count == 1 ? Rows(view).FirstOrDefault(r => quantities.ContainsKey((string)r["key"])) : null; }
        private System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject> Rows(Newtonsoft.Json.Linq.JObject view) {
            return (view?[FromBag ? "bag" : "stored"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>();
        }
        /// <summary>
        /// Drops keys gone from the current side or with no maximum, and caps the rest: held 7 with
        /// new maximum 4 becomes 4.
        /// </summary>
        public void Reconcile(Newtonsoft.Json.Linq.JObject view) {
            // ToDictionary throws if the view lists the same key twice on one side.
            var rows = Rows(view).ToDictionary(r => (string)r["key"], r => (int?)r["maximum"] ?? 0);
            foreach (string key in quantities.Keys.ToArray()) {
                if (!rows.TryGetValue(key, out int maximum) || maximum <= 0) quantities.Remove(key);
                else quantities[key] = System.Math.Min(quantities[key], maximum);
            }
        }
        /// <summary>
        /// Builds the transfer body as an array of { itemKey, quantity } objects.
        /// </summary>
        public Newtonsoft.Json.Linq.JArray Payload() { return new Newtonsoft.Json.Linq.JArray(quantities.Select(p => new Newtonsoft.Json.Linq.JObject { ["itemKey"] = p.Key, ["quantity"] = p.Value })); }
    }
}
