using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.Prototype;
using Veldador.UI;

namespace Veldador.Game
{
    /// <summary>
    /// Owns the HUD's windows and shows at most one of them, by name: the bag ("Inventory", "Gems"
    /// and "Food", one window with a tab each), "Your Keeper", "Story journal", "Town map" and the
    /// Bell Roads map.
    /// </summary>
    public sealed class HudPanels
    {
        readonly HudInventory inventory = new HudInventory();
        readonly HudInventoryDrop drop = new HudInventoryDrop();
        readonly InventoryDragGesture drag = new InventoryDragGesture();
        readonly FoodInventoryPage food = new FoodInventoryPage();
        readonly KeeperPage keeper = new KeeperPage();
        readonly HudJournal journal = new HudJournal();
        readonly TownMapPanel townMap = new TownMapPanel();
        /// <summary>The bag window in screen pixels, top-left origin, as the drag gesture measures.</summary>
        Rect bagScreen;

        /// <summary>The open window's name, or null when none is open.</summary>
        public string Open { get; private set; }
        bool BagOpen => Open is "Inventory" or "Gems" or "Food";

        public void Show(string name)
        {
            if (Open == name) return;
            Close();
            Open = name;
            // Each window starts fresh: the gem view rebuilds, the food page refreshes its cards
            // and the journal forgets its last quest and category.
            if (name == "Gems") inventory.ResetGemView();
            else if (name == "Food") food.Reset();
            else if (name == "Story journal") journal.Reset();
        }

        public void Close()
        {
            switch (Open)
            {
                case "Inventory": case "Gems": case "Food":
                    drag.Reset(); drop.Cancel(); inventory.ClearEquipChoice(); break;
                case "Your Keeper": keeper.Hide(); break;
                case "Town map": townMap.Hide(); break;
                case BellRoadStop.PanelName:
                    townMap.Hide();
                    // Closing the window also closes the bell's map, which drops its pending replies.
                    if (BellRoadStop.Active) BellRoadStop.Active.CloseMap();
                    break;
            }
            Open = null;
        }

        /// <summary>Controller input for the open journal; true when it asks to close.</summary>
        public bool PollJournal(GameFlow flow, HudSnapshot model) => journal.PollController(flow, model);

        public void SelectJournalQuest(string id) => journal.SelectControllerQuest(id);

        /// <summary>
        /// Runs once a frame: the bag's controller selection, and dragging a tile out of the bag to
        /// drop it. overWorld is true while the pointer is over the world rather than the HUD.
        /// </summary>
        public void PollInventoryDrag(GameFlow flow, HudSnapshot model, bool overWorld)
        {
            // Only while the bag is on screen: KeeperHud draws no window under the workshop or
            // Settings.
            bool shown = BagOpen && !flow.workshop.IsOpen && !DesktopSettings.IsOpen;
            if (shown && Open != "Food") inventory.PollController(flow, model, Open == "Gems");
            var mouse = Mouse.current;
            if (mouse == null) { drag.Reset(); return; }
            var point = mouse.position.ReadValue();
            point.y = Screen.height - point.y;
            string key = drag.Poll(point, mouse.leftButton.wasPressedThisFrame, mouse.leftButton.isPressed,
                mouse.leftButton.wasReleasedThisFrame, shown, !bagScreen.Contains(point), overWorld);
            if (key != null) drop.Begin(flow, model, key);
        }

        public void Draw(float width, float height, GameFlow flow, HudSnapshot model, HudMap map)
        {
            switch (Open)
            {
                case "Inventory": case "Gems": case "Food": DrawBag(width, height, flow, model); break;
                case "Your Keeper": if (keeper.Draw(width, height, flow, model)) Close(); break;
                case "Story journal": if (journal.Draw(width, height, flow, model)) Close(); break;
                case "Town map": if (townMap.Draw(width, height, flow, model)) Close(); break;
                case BellRoadStop.PanelName:
                    // The bell closes its map itself when the Keeper walks away, cancels or travels.
                    if (!BellRoadStop.Active || townMap.Draw(width, height, flow, model, BellRoadStop.Active)) Close();
                    break;
            }
        }

        void DrawBag(float width, float height, GameFlow flow, HudSnapshot model)
        {
            // The page is taken once, so a tab chosen in this event shows from the next one and
            // every event of a frame lays out the same page.
            string page = Open;
            float scale = Mathf.Max(.01f, GUI.matrix.lossyScale.x);
            Rect rect = GameplayDialog.Left(width, height, 600f);
            bagScreen = new Rect(rect.position * scale, rect.size * scale);
            // Cleared first so a tooltip stays only while a tile is hovered during this pass.
            KeeperEquipmentTooltip.Reset();
            bool closed = GameplayDialog.Begin(rect, "Inventory");
            GUILayout.BeginHorizontal();
            if (InventoryTabButtons.Draw("Items", page == "Inventory")) Show("Inventory");
            if (InventoryTabButtons.Draw("Gems", page == "Gems")) Show("Gems");
            if (InventoryTabButtons.Draw("Food", page == "Food")) Show("Food");
            GUILayout.EndHorizontal();
            // Tiles are laid out inside the dialog's area; its corner turns them into screen space.
            Vector2 origin = GUIUtility.GUIToScreenPoint(Vector2.zero) / scale;
            if (page == "Food") food.Draw(flow, model, drag, origin, scale);
            else inventory.Draw(flow, model, drag, origin, scale, true, page == "Gems");
            drop.DrawHint(flow, model, inventory.Selected);
            DialogTheme.EndDialog();
            // Floating cards go after the page so they sit on top of it.
            if (page == "Food") food.Menu(flow, model, rect);
            else inventory.EquipMenu(flow, model, rect);
            drop.DrawPopup(flow, model, rect, width, height);
            KeeperEquipmentTooltip.Draw();
            if (closed) Close();
        }

        public void Dispose()
        {
            Close();
            keeper.Dispose();
            townMap.Dispose();
        }
    }
}
