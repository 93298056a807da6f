/*
 * Draws the story journal: a list of quests filtered by category, plus a QuestDrawer beside it
 * that shows the chosen chain's details and an abandon footer. Gamepad navigation runs alongside.
 * PollController handles gamepad input and Draw renders through IMGUI. Both read the list from
 * ControllerEntries, which caches the filtered chains per snapshot array and category.
 * controllerSelected is the gamepad highlight and drawer.Selected is the quest that is open;
 * selection changes, clicks and category switches keep the two in step. Row rectangles recorded
 * during Repaint drive the scroll that keeps the highlighted row in view.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.Prototype;
using Veldador.UI;

namespace Veldador.Game
{
    internal sealed class HudJournal
    {
        readonly QuestControllerActions controllerActions = new();
        /// <summary>
        /// controllerCategory is the category the cached list was built for; controllerSelected is
        /// the key of the highlighted chain.
        /// </summary>
        string controllerCategory, controllerSelected;
        /// <summary>
        /// revealController asks the next Repaint to scroll the highlighted row into view.
        /// </summary>
        bool controllerInitialized, revealController;
        Rect controllerRow;
        /// <summary>
        /// Frame on which the controller state was last reset. PollController ignores input for the
        /// whole of that frame.
        /// </summary>
        int controllerOpenedFrame;
        Vector2 scroll;
        /// <summary>
        /// Compared by reference, so a new Chains array from a newer snapshot forces a rebuild even
        /// if its contents are the same.
        /// </summary>
        JArray controllerCatalog;
        System.Collections.Generic.List<JObject> controllerEntries = new();
        System.Collections.Generic.List<JObject> ControllerEntries(HudSnapshot model)
        {
            // The cache is reused only when both the same array instance and the same category are
            // in use.
            if (controllerCatalog == model.Chains && controllerCategory == category) return controllerEntries;
            controllerCatalog = model.Chains; controllerCategory = category;
            controllerEntries = JournalEntries.ForCategory(model.Chains, category);
            // Keep a visible highlight when the selected chain disappears.
            if (!controllerEntries.Any(c => JournalEntries.Key(c) == controllerSelected))
            {
                // An empty list leaves no selection.
                controllerSelected = controllerEntries.Count > 0 ? JournalEntries.Key(controllerEntries[0]) : null;
                // If a drawer was open, it is reopened on the replacement selection after the
                // action and confirmation state is cleared.
                var hadDrawer = drawer.Selected != null;
                drawer.Reset(); controllerActions.Reset(); abandon.Reset();
                if (hadDrawer && controllerSelected != null) drawer.Select(controllerSelected);
                revealController = true;
            }
            return controllerEntries;
        }
        void ResetController()
        {
            // Nulling the catalogue forces the next ControllerEntries call to rebuild the list.
            controllerCatalog = null; controllerCategory = controllerSelected = null; controllerEntries.Clear();
            controllerInitialized = revealController = false; controllerOpenedFrame = Time.frameCount; controllerActions.Reset();
        }
        internal void SelectControllerQuest(string id) { controllerSelected = id; }
        /// <summary>
        /// Returns true only when Cancel is pressed with no confirmation or drawer left to back out
        /// of, which tells the caller to close the journal. Every other path returns false.
        /// </summary>
        internal bool PollController(GameFlow flow, HudSnapshot model)
        {
            if (!ControllerInput.Available || !ControllerInput.UsingController) return false;
            var entries = ControllerEntries(model);
            // On the first poll that has a selection, the drawer opens on it.
            if (!controllerInitialized && controllerSelected != null)
            {
                controllerInitialized = true;
                drawer.Select(controllerSelected); revealController = true;
            }
            // A controller must not close a panel on the same edge used to open it from the map.
            if (Time.frameCount == controllerOpenedFrame) return false;
            // Cancel backs out one layer at a time: first the abandon confirmation, then the open
            // drawer, then the journal itself.
            if (ControllerInput.CancelPressed)
            {
                if (abandon.CancelConfirmation()) { controllerActions.Reset(); return false; }
                if (drawer.Selected != null) { drawer.Reset(); controllerActions.Reset(); return false; }
                return true;
            }
            var pad = Gamepad.current;
            if (pad == null) return false;
            if (drawer.Selected != null)
            {
                if (pad.dpad.left.wasPressedThisFrame) controllerActions.FocusActions = false;
                if (pad.dpad.right.wasPressedThisFrame) controllerActions.FocusActions = true;
            }
            // Down gives +1 and up gives -1; pressing both gives 0.
            int move = (pad.dpad.down.wasPressedThisFrame ? 1 : 0) - (pad.dpad.up.wasPressedThisFrame ? 1 : 0);
            // While the drawer's actions have focus, the d-pad moves through the actions instead
            // of the quest list.
            if (drawer.Selected != null && controllerActions.FocusActions) controllerActions.Move(move);
            else if (move != 0 && entries.Count > 0)
            {
                // An unknown selection gives -1, so moving down lands on the first entry. The
                // clamp keeps the ends fixed: with 3 entries, moving down from index 2 stays at
                // index 2, so nothing changes.
                int current = entries.FindIndex(c => JournalEntries.Key(c) == controllerSelected);
                var next = JournalEntries.Key(entries[Mathf.Clamp(current + move, 0, entries.Count - 1)]);
                if (next != controllerSelected)
                {
                    controllerSelected = next;
                    if (drawer.Selected != null) drawer.Select(next);
                    controllerActions.Reset(false); abandon.Reset(); revealController = true;
                }
            }
            // Confirm acts in steps: it opens the highlighted quest, then moves focus to its
            // actions, then confirms the focused action.
            if (ControllerInput.DialogueConfirmPressed() && controllerSelected != null)
            {
                if (drawer.Selected != controllerSelected) { drawer.Select(controllerSelected); controllerActions.Reset(); }
                else if (!controllerActions.FocusActions) controllerActions.FocusActions = true;
                else controllerActions.Confirm();
            }
            return false;
        }
        /// <summary>
        /// Rects are only recorded during Repaint, because that is when GUILayout has final
        /// positions.
        /// </summary>
        void MeasureControllerRow(string key, Rect rect)
        { if (key == controllerSelected && Event.current.type == EventType.Repaint) controllerRow = rect; }
        void RevealControllerRow(float height)
        {
            // Runs once per request. The row is scrolled only as far as needed to bring it into
            // view.
            if (!revealController || Event.current.type != EventType.Repaint || height <= 0) return;
            revealController = false;
            // For example, a row from 300 to 340 in a 200-high view scrolled to 0 sets scroll.y to
            // 140, so the row sits at the bottom edge.
            if (controllerRow.yMin < scroll.y) scroll.y = controllerRow.yMin;
            else if (controllerRow.yMax > scroll.y + height) scroll.y = controllerRow.yMax - height;
            scroll.y = Mathf.Max(0, scroll.y);
        }
        void DrawControllerHint()
        {
            if (!ControllerInput.UsingController) return;
            GUILayout.Label(drawer.Selected == null
                ? "D-pad ↑/↓ · Quests   A · Open   B · Close" : controllerActions.FocusActions
                    ? "D-pad ↑/↓ · Actions   ← · Quests   A · Select   B · Back"
                    : "D-pad ↑/↓ · Quests   → · Actions   A · Actions   B · Back", DialogTheme.Small);
        }
        readonly QuestDrawer drawer = new();
        readonly JournalAbandon abandon = new();
        string category = "all";
        readonly DialogContentLayout layout = new();
        readonly QuestDetailsPresentation details = new();
        /// <summary>
        /// Returns the journal to its default state: all quests, scrolled to the top, no drawer
        /// open and a fresh controller state.
        /// </summary>
        public void Reset() { ResetController(); drawer.Reset(); abandon.Reset(); scroll = Vector2.zero; category = "all"; }
        public bool Draw(float width, float height, GameFlow flow, HudSnapshot model)
        {
            drawer.Tick();
            var entries = ControllerEntries(model);
            // chosen is null when no drawer is open, or when the open quest is no longer in the
            // filtered list.
            var chosen = entries.FirstOrDefault(c => JournalEntries.Key(c) == drawer.Selected);
            // The captured quest may have been abandoned or removed while the drawer is open. Never
            // let an unrelated archived row inherit its Abandon/Active controls.
            if (drawer.Selected != null && chosen == null) drawer.Reset();
            var rect = GameplayDialog.Left(width, height, float.MaxValue, float.MaxValue);
            // Keep the top margin in screen points, independent of the GUI scale.
            var scale = Mathf.Min(1.15f, Screen.width / 1100f, Screen.height / 700f);
            // Height shrinks by the distance the top edge moves, so the bottom edge stays in
            // place.
            var top = 56 * scale / Mathf.Max(.01f, GUI.matrix.lossyScale.x); rect.height -= top - rect.y; rect.y = top;
            // The list takes at most half the width, leaving room for the quest drawer.
            rect.width = Mathf.Min(270, (rect.width - 12) / 2);
            // The height before layout.Fit is kept and passed to the drawer.
            var height2 = rect.height;
            rect = layout.Fit(rect);
            if (chosen != null)
                drawer.Draw(rect, height2, true,
                    w => Details(chosen, w, flow, model), w => Footer(chosen, flow, model));
            // Draw returns the value from Begin, or true once Close is pressed below.
            var open = GameplayDialog.Begin(rect, "Story journal");
            layout.BeginFixed();
            var filter = JournalCategoryTabs.Draw(category);
            if (filter != category)
            {
                // Switching tabs clears the scroll, the drawer, any pending confirmation and the
                // controller cache.
                category = filter; scroll = Vector2.zero; drawer.Reset(); abandon.Reset(); ResetController();
            }
            GUILayout.Label("Select a quest", DialogTheme.Small);
            GUILayout.Space(10); layout.EndFixed(0);
            layout.Begin(ref scroll);
            if (flow.Practice) GUILayout.Label("Local practice · Sign in to view your saved quests.");
            else if (entries.Count == 0) GUILayout.Label(category == "all" ? "No active quests. Speak with a quest giver to accept one." : "No active quests in this category.");
            else foreach (var c in entries)
            {
                var key = JournalEntries.Key(c);
                // Each row shows the chain's first step. It is highlighted when its drawer is
                // open, or when the gamepad highlight is on it.
                if (NpcQuestRow.Draw(new NpcQuestEntries.Entry { Chain = c, Step = (c["steps"] as JArray)?.First as JObject },
                    drawer.Selected == key || (ControllerInput.UsingController && controllerSelected == key)))
                {
                    // A mouse click also moves the gamepad highlight, so both inputs agree on the
                    // selection.
                    controllerSelected = key; controllerInitialized = true; drawer.Select(key); controllerActions.Reset();
                }
                MeasureControllerRow(key, GUILayoutUtility.GetLastRect());
            }
            layout.End();
            // Measure and scroll after GUILayout has recorded the row.
            RevealControllerRow(GUILayoutUtility.GetLastRect().height);
            layout.BeginFixed();
            DrawControllerHint(); GUILayout.Space(8); if (QuestPanelStyle.Action("Close")) open = true;
            layout.EndFixed(1);
            DialogTheme.EndDialog(); QuestSupplyPresentation.PaintTooltip();
            return open;
        }
        void Footer(JObject chain, GameFlow flow, HudSnapshot model)
        {
            // The scope key is different while a confirmation is showing, so the action focus list
            // of the confirmation is tracked apart from the normal actions.
            using (controllerActions.Begin(JournalEntries.Key(chain) + (abandon.Confirming ? ":confirm" : ":actions"), chain))
                abandon.Draw(chain, flow, model);
        }
        void Details(JObject chain, float width, GameFlow flow, HudSnapshot model)
        {
            // A chain without a steps array is drawn with an empty one. The status line depends on
            // whether the chain is ready to turn in.
            details.Draw(chain, chain["steps"] as JArray ?? new JArray(), width, flow, model,
                QuestPriority.Ready(chain) ? "Ready to turn in" : "In progress");
        }
    }
}
