/*
 * Draws the keeper's corner of the HUD and runs the bag screen, both as immediate-mode GUI code
 * that is re-entered for every GUI event. HudIdentity.Draw paints the nameplate, level badge,
 * companion slots, XP and health bars and stat icons from a HudSnapshot. HudInventory builds item
 * lists from the snapshot (materials, foods, extras, gems, quest items), pages them into a grid,
 * and tracks selection by item key across mouse clicks, a right-click equip menu and D-pad
 * polling; equipping goes through flow.session as an async command. HudInventoryDrop holds at most
 * one drop in progress, tied to an account/town/slot identity so that results arriving after the
 * player switches context are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
namespace Veldador.Game
{
    public static class HudIdentity
    {
        public static void Draw(bool practice, HudSnapshot model, HudPanels panels)
        {
            Rect top = new Rect(14, 14, 112, 26);
            // In practice mode the faction is null, so the nameplate is drawn without one;
            // otherwise the faction is read from keeperAllegiance, and a missing object or key
            // also gives null.
            string faction = practice ? null : (string)(model.State?["keeperAllegiance"] as JObject)?["faction"];
            KeeperFactionStyle.Nameplate(top, faction, false);
            HudArt.Text(top, model.Name, 14, true, true);
            // Invisible button laid over the nameplate; its empty content carries only the
            // tooltip, and a click opens the keeper panel.
            if (GUI.Button(top, new GUIContent("", "Your Keeper"), GUIStyle.none)) panels.Show("Your Keeper");
            Rect badge = new Rect(52, 56, 72, 72);
            // Practice mode shows a dash instead of the level and passes no state to the badge.
            HudLevelBadge.Draw(badge, practice ? "—" : model.Level.ToString(), practice ? null : model.State);
            if (GUI.Button(badge, new GUIContent("", "Your Keeper"), GUIStyle.none)) panels.Show("Your Keeper");
            // A missing companions array is iterated as an empty one, so no pet slots are drawn.
            foreach (JToken companion in model.Summary?["companions"] as JArray ?? new JArray())
            {
                string actual = (string)companion["kind"];
                string id = actual == "dog" ? "slinky" : actual;
                // Slot index is 0 for slinky (including "dog"), 1 for cat and 2 for any other
                // kind; with 30 px per index the slots sit at y 50, 80 and 110, and the cat slot
                // is shifted left to x 14.
                int index = id == "slinky" ? 0 : id == "cat" ? 1 : 2;
                Rect petSlot = new Rect(index == 1 ? 14 : 28, 50 + index * 30, 26, 26);
                HudArt.Frame(petSlot, "pet");
                HudArt.Icon(petSlot, id);
                // The active companion gets a gold outline: border width 1, corner radius 13.
                if ((bool?)companion["active"] == true) GUI.DrawTexture(petSlot, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Gold, 1, 13);
                // Clicking acts only when a GameFlow exists, and clicking the already active
                // companion saves nothing; otherwise the activeCompanion preference is stored,
                // with "dog" saved as "slinky".
                if (GUI.Button(petSlot, new GUIContent("", (string)companion["name"] + " · Travel with me"), GUIStyle.none) && GameFlow.Current != null)
                {
                    if ((bool?)companion["active"] != true)
                        GameFlow.Current.session.SaveKeeperPreference("activeCompanion", new JValue(actual == "dog" ? "slinky" : actual));
                }
            }
            // At the level cap the cost is passed as the value, so the XP bar draws full; practice
            // mode labels it "Unsaved".
            Bar(new Rect(14, 143, 112, 24), model.AtLevelCap ? model.XpCost : model.Xp, model.XpCost,
                new Color(.35f, .43f, .32f), practice ? "Unsaved" : model.XpLabel);
            // Health is rounded up for the label, so 12.2 shows as "HP 13"; the vitality bonus
            // becomes the gold tail of the bar.
            Bar(new Rect(14, 174, 112, 24), model.Health, model.MaximumHealth, new Color(.67f, .16f, .22f),
                $"HP {Math.Ceiling(model.Health)} / {model.MaximumHealth}", model.Bonus("vitality"));
            // Sums the "armor" number of every armor entry, counting a missing one as 0; the "0"
            // format rounds, so 2.25 + 4 shows "6".
            double armor = (model.Summary?["armor"] as JArray ?? new JArray()).Sum(item => (double?)item["armor"] ?? 0);
            HudStatIcons.Armor(new Rect(132, 138, 30, 32), armor.ToString("0"), panels);
            HudStatIcons.Recovery(new Rect(132, 173, 30, 28), $"+{model.Bonus("renewal"):0}%", panels);
            if (HudArt.Button(new Rect(48, 210, 44, 44), "journal", "Journal")) panels.Show("Story journal");
            if (HudArt.Button(new Rect(48, 263, 44, 44), "settings", "Settings")) DesktopSettings.OpenFromHud();
        }
        /// <summary>
        /// Fills the inner rect (2 px inset) by value/maximum, clamped to 0..1; Math.Max(1,
        /// maximum) keeps a zero maximum from dividing by zero. Example: value 30, maximum 120,
        /// width 112 gives a fill 27 px wide.
        /// </summary>
        static void Bar(Rect rect, double value, double maximum, Color color, string label, double bonus = 0)
        {
            HudArt.Frame(rect, "plaque");
            float progress = Mathf.Clamp01((float)(value / Math.Max(1, maximum)));
            GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 2, (rect.width - 4) * progress, rect.height - 4),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 4);
            // The last bonus/maximum share of the bar counts as bonus; any fill past that point is
            // overdrawn in gold. Example: maximum 120, bonus 20, value 108 gives bonusStart 0.833
            // and progress 0.9, so about 7 px of gold.
            if (bonus > 0)
            {
                float bonusStart = (float)((maximum - bonus) / maximum);
                if (progress > bonusStart)
                    GUI.DrawTexture(new Rect(rect.x + 2 + (rect.width - 4) * bonusStart, rect.y + 2, (rect.width - 4) * (progress - bonusStart), rect.height - 4),
                        Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(.74f, .55f, .15f), 0, 2);
                // With a bonus the label is narrowed by 23 px to leave room for the right-aligned
                // "+20" text.
                HudArt.Text(new Rect(rect.x + 1, rect.y, rect.width - 23, rect.height), label, 10, false, false);
                HudArt.Text(new Rect(rect.xMax - 25, rect.y, 24, rect.height), $"+{bonus:0}", 10, false, true);
                return;
            }
            HudArt.Text(rect, label, 11, false, false);
        }
    }

    public sealed class HudInventory
    {
        /// <summary>
        /// Key is unique across sources ("material:id", "food:id", "quest:chain:item" and others
        /// from the extras and gem bag); a non-null Equipment marks an item that can be equipped or
        /// applied.
        /// </summary>
        public sealed class Item { public string Key, Id, Name, Kind, Description, GemRank; public JObject Data; public ArmorPresentation.Item Equipment; public int Count; }
        public const int Columns = 5;
        /// <summary>
        /// items holds everything in the current view, footer entries included; gridItems is the
        /// subset shown in the paged grid.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        readonly List<Item> gridItems = new List<Item>();
        /// <summary>
        /// Selection is stored as an item key rather than an index, so it survives list rebuilds
        /// and re-sorting.
        /// </summary>
        string selected;
        int page;

        /// <summary>
        /// The state object the gem list was last built from; it is compared by reference to decide
        /// whether to rebuild.
        /// </summary>
        JObject gemSnapshot;
        public void ResetGemView() { gemSnapshot = null; items.Clear(); gridItems.Clear(); selected = null; page = 0; }

        /// <summary>
        /// Non-null while the right-click equip menu is open for that item key; equipPressed
        /// records a left press inside the menu, and equipping is true while an equip command is
        /// awaited.
        /// </summary>
        string equipKey;
        bool equipping;
        bool equipPressed;
        /// <summary>
        /// Kept in screen coordinates so EquipMenu can convert it back into whatever GUI space it
        /// is drawn in.
        /// </summary>
        Vector2 equipScreenPoint;
        public bool EquipMenuOpen => equipKey != null;
        public void ClearEquipChoice() { equipKey = null; equipPressed = false; }
        /// <summary>
        /// Null when the selected key is no longer in the list.
        /// </summary>
        public Item Selected => items.Find(item => item.Key == selected);

        /// <summary>
        /// Gathers entries in a fixed order: materials, foods, extras, gems (optional) and quest
        /// items. Materials need a positive integer count, and leatherVest is skipped.
        /// </summary>
        public static List<Item> Contents(HudSnapshot model, bool includeGems = true)
        {
            List<Item> contributions = new List<Item>();
            if (model.State?["inventory"] is JObject inventory)
                foreach (JProperty property in inventory.Properties())
                    if (property.Name != "leatherVest" && property.Value.Type == JTokenType.Integer && (int)property.Value > 0)
                        contributions.Add(new Item { Key = "material:" + property.Name, Id = property.Name,
                            Name = model.MaterialName(property.Name), Count = (int)property.Value, Kind = "Material" });
            // Only foods from the catalog with a positive held count are added.
            foreach (JToken food in model.Catalog["foods"] as JArray ?? new JArray())
            {
                string id = (string)food["id"];
                int count = model.Food(id);
                if (count > 0) contributions.Add(new Item { Key = "food:" + id, Id = id, Name = FoodPresentation.Name(food),
                    Count = count, Kind = "Food", Description = FoodPresentation.Tooltip(food, model.MaximumHealth, model.Health) });
            }
            HudInventoryExtras.Add(contributions, model);
            if (includeGems) HudGemBag.Add(contributions, model);
            foreach (JToken chain in model.Chains)
            {
                // Quest items come only from chains that have a progress object, are not complete
                // and carry a carriedItems array.
                if (!(chain["progress"] is JObject) || (bool?)chain["progress"]?["complete"] == true || !(chain["carriedItems"] is JArray questItems)) continue;
                // The icon comes from the item name when artwork matches, else the item id, else
                // "item"; count defaults to 1.
                foreach (JToken questItem in questItems) contributions.Add(new Item { Key = "quest:" + (string)chain["id"] + ":" + (string)questItem["id"], Id = QuestItemArtwork.TryIcon((string)questItem["name"], out string icon) ? icon : (string)questItem["id"] ?? "item", Name = (string)questItem["name"] ?? (string)questItem["id"], Count = (int?)questItem["count"] ?? 1, Kind = "Quest item · " + (string)chain["title"] });
            }
            return contributions;
        }

        public void Draw(GameFlow flow, HudSnapshot model, InventoryDragGesture drag, Vector2 panelOrigin, float scale, bool interactive = true, bool gems = false)
        {
            // Drag tiles are registered again on every repaint, so the gesture's layout is reset
            // first.
            if (Event.current.type == EventType.Repaint) drag.BeginLayout();
            RefreshItems(model, gems);
            // In the gem view perPage is 10, but slots are still placed five across, so it fills
            // two rows; row height divides the area by columns, making gem rows taller. The normal
            // view shows 25 slots in five rows, at most 96 px high.
            int columns = gems ? 2 : Columns;
            int perPage = columns * 5;
            // At least one page, so an empty bag still shows faded slots; the page is clamped when
            // items shrink. Example: 26 items at 25 per page gives 2 pages, and the second shows
            // one item.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(gridItems.Count / (float)perPage));
            page = Mathf.Clamp(page, 0, pageCount - 1);
            Rect area = GUILayoutUtility.GetRect(0, 0, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            float height = Mathf.Min(96, Mathf.Max(1, (area.height - 20) / columns));
            float contentHeight = Mathf.Max(1, height - 10);
            // Area width minus 24 px of margins and 32 px for four 8 px gaps, split across five
            // columns.
            float width = Mathf.Max(1, (area.width - 24 - 32) / Columns);
            for (int position = 0; position < perPage; position++)
            {
                Rect slot = new Rect(area.x + 12 + (position % Columns) * (width + 8), area.y + 10 + (position / Columns) * height, width, contentHeight);
                int itemIndex = page * perPage + position;
                // Empty positions draw a faded frame at 30% alpha; GUI.color is restored after.
                if (itemIndex >= gridItems.Count)
                {
                    Color empty = GUI.color;
                    GUI.color = new Color(1, 1, 1, 0.3f);
                    HudArt.Frame(slot, "action");
                    GUI.color = empty;
                    continue;
                }
                Item item = gridItems[itemIndex];
                // Tiles are registered in scaled screen space: the slot is offset by the panel
                // origin and then multiplied by the scale.
                if (interactive && Event.current.type == EventType.Repaint && HudInventoryDrop.Eligible(item))
                    drag.Tile(item.Key, new Rect((slot.position + panelOrigin) * scale, slot.size * scale));
                InventorySlotView.Draw(slot, item, model, item.Key == selected, interactive);
                Event click = Event.current;
                // A right press selects the item and opens the equip menu only for equipment; the
                // event is consumed so later controls don't act on it.
                if (interactive && GUI.enabled && click.type == EventType.MouseDown && click.button == 1 && slot.Contains(click.mousePosition))
                {
                    equipScreenPoint = GUIUtility.GUIToScreenPoint(click.mousePosition);
                    equipPressed = false;
                    selected = item.Key;
                    equipKey = item.Equipment == null ? null : item.Key;
                    click.Use();
                }
                // A left click selects the item and closes any equip menu.
                if (interactive && GUI.Button(slot, GUIContent.none, GUIStyle.none)) { selected = item.Key; ClearEquipChoice(); }
            }
            if (pageCount > 1)
            {
                bool enabled = GUI.enabled;
                GUILayout.BeginHorizontal();
                // The arrows are disabled at the first and last page; turning the page closes the
                // equip menu.
                GUI.enabled = enabled && interactive && page > 0; if (GUILayout.Button("‹", GUILayout.Width(36), GUILayout.Height(26))) { page--; ClearEquipChoice(); }
                GUI.enabled = enabled; GUILayout.Label($"{page + 1} / {pageCount}", DialogTheme.Small);
                GUI.enabled = enabled && interactive && page < pageCount - 1; if (GUILayout.Button("›", GUILayout.Width(36), GUILayout.Height(26))) { page++; ClearEquipChoice(); }
                GUI.enabled = enabled; GUILayout.EndHorizontal();
            }
            // The footer may change the selection, so its return value replaces it.
            selected = InventoryFooter.Draw(model, items, selected, drag, panelOrigin, scale, interactive, gems);
            if (ControllerInput.UsingController)
            {
                Item chosen = Selected;
                GUILayout.Label("D-pad: select   B: close", DialogTheme.Small);
                if (chosen != null)
                {
                    GUILayout.BeginHorizontal(DialogTheme.Card);
                    GUILayout.Label(chosen.Name, DialogTheme.Body);
                    GUILayout.FlexibleSpace();
                    string action = ActionLabel(chosen);
                    if (action != null)
                    {
                        bool enabled = GUI.enabled;
                        // The controller cue is dimmed when the chosen item can't be acted on
                        // right now.
                        GUI.enabled &= interactive && CanAct(flow, model, chosen);
                        Rect cue = GUILayoutUtility.GetRect(32, 32, GUILayout.Width(32), GUILayout.Height(32));
                        HudArt.Icon(cue, "level-frame");
                        HudArt.Text(cue, ControllerPreferences.Label(ControllerAction.Interact), 17, true, true);
                        GUILayout.Label(action, DialogTheme.Body, GUILayout.Height(32));
                        GUI.enabled = enabled;
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        /// <summary>
        /// The normal view is rebuilt on every call, without foods or gems; the gem view is rebuilt
        /// only when the state object changes and is sorted by name with ordinal comparison. The
        /// grid omits "raw-shard" in the gem view and, otherwise, whatever the footer shows.
        /// </summary>
        void RefreshItems(HudSnapshot model, bool gems)
        {
            if (!gems || model.State != gemSnapshot)
            {
                items.Clear();
                if (gems)
                {
                    HudGemBag.Add(items, model);
                    items.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                    gemSnapshot = model.State;
                }
                else items.AddRange(Contents(model, false).FindAll(item => item.Kind != "Food"));

                gridItems.Clear();
                foreach (Item item in items) if (gems ? item.Key != "raw-shard" : !InventoryFooter.Contains(item)) gridItems.Add(item);
            }
        }

        /// <summary>
        /// With nothing selected the method runs even without a press and selects index 0, so the
        /// first poll picks the first entry; with a selection it returns early unless a D-pad
        /// direction or Interact was pressed.
        /// </summary>
        public void PollController(GameFlow flow, HudSnapshot model, bool gems)
        {
            if (!ControllerInput.Available || !ControllerInput.UsingController || ControllerInput.CancelPressed) return;
            DpadControl dpad = Gamepad.current.dpad;
            if (selected != null && !dpad.right.wasPressedThisFrame && !dpad.left.wasPressedThisFrame && !dpad.up.wasPressedThisFrame
                && !dpad.down.wasPressedThisFrame && !ControllerInput.Pressed(ControllerAction.Interact)) return;
            RefreshItems(model, gems);
            List<Item> footer = InventoryFooter.Items(model, items, gems);
            // Positions cover grid entries first and then footer entries; a key found in neither
            // starts at 0.
            int index = gridItems.FindIndex(item => item.Key == selected);
            if (index < 0)
            {
                int footerIndex = footer.FindIndex(item => item.Key == selected);
                index = footerIndex < 0 ? 0 : gridItems.Count + footerIndex;
            }
            int count = gridItems.Count + footer.Count;
            if (count == 0) return;
            // Up and down move by five in both views. Example: index 3 plus down gives 8, clamped
            // to count - 1.
            int move = dpad.right.wasPressedThisFrame ? 1 : dpad.left.wasPressedThisFrame ? -1
                : dpad.down.wasPressedThisFrame ? Columns : dpad.up.wasPressedThisFrame ? -Columns : 0;
            index = Mathf.Clamp(index + move, 0, count - 1);
            Item next = index < gridItems.Count ? gridItems[index] : footer[index - gridItems.Count];
            selected = next.Key;
            // The grid page follows the selection; footer entries leave the page alone. Example:
            // index 27 in the normal view gives page 1.
            if (index < gridItems.Count) page = index / ((gems ? 2 : Columns) * 5);
            ClearEquipChoice();
            if (ControllerInput.Pressed(ControllerAction.Interact) && CanAct(flow, model, next))
            {
                if (next.Equipment != null) Equip(flow, next);
                else flow.GetComponent<KeeperHud>()?.EatFood(FoodAction(next));
            }
        }

        /// <summary>
        /// Finds the food action whose id matches the item by scanning the inventory order; -1 for
        /// non-food or no match.
        /// </summary>
        static int FoodAction(Item item)
        {
            if (item?.Kind != "Food") return -1;
            foreach (int action in FoodPresentation.InventoryOrder)
                if (FoodPresentation.ActionId(action) == item.Id) return action;
            return -1;
        }

        static string ActionLabel(Item item)
        {
            if (item.Equipment == null) return FoodAction(item) >= 0 ? "Use" : null;
            return (bool?)item.Data?["armorShard"] == true ? "Apply" : "Equip";
        }

        /// <summary>
        /// Nothing can be done while an equip is in flight or the session is not ready, blocked or
        /// busy.
        /// </summary>
        bool CanAct(GameFlow flow, HudSnapshot model, Item item)
        {
            if (equipping || !flow.session.Ready || flow.session.Blocked || flow.session.IsWorking) return false;
            if (item.Equipment == null) return FoodAction(item) >= 0
                && FoodUseAvailability.Reason(flow.session, model, flow.Practice, item.Id) == null;
            return EquipmentAllowed(model, item, out _);
        }

        public void EquipMenu(GameFlow flow, HudSnapshot model, Rect bag)
        {
            if (!EquipMenuOpen) return;
            Event click = Event.current;
            Item choice = Selected;
            // The menu closes if the selection moved to another item or the item can't be
            // equipped.
            if (choice?.Equipment == null || choice.Key != equipKey) { ClearEquipChoice(); return; }
            bool allowed = EquipmentAllowed(model, choice, out string label)
                && !equipping && flow.session.Ready && !flow.session.Blocked && !flow.session.IsWorking;
            Vector2 point = GUIUtility.ScreenToGUIPoint(equipScreenPoint);
            // Width is the label width plus 20, at least 90 px and at most the bag width; the menu
            // is clamped inside the bag.
            float width = Mathf.Min(bag.width, Mathf.Max(90, DialogTheme.Primary.CalcSize(new GUIContent(label)).x + 20));
            Rect menu = new Rect(Mathf.Clamp(point.x, bag.xMin, bag.xMax - width), Mathf.Clamp(point.y, bag.yMin, bag.yMax - 34), width, 34);
            bool hovered = menu.Contains(click.mousePosition);
            // Repaint only draws; the button looks pressed or hovered only when equipping is
            // allowed.
            if (click.type == EventType.Repaint) { DialogTheme.Primary.Draw(menu, new GUIContent(label), hovered && allowed, equipPressed && allowed, false, false); return; }
            if (click.type == EventType.MouseDown)
            {
                // A left press inside arms the menu only if allowed; any other press closes it,
                // and a right press is left unused so other controls still receive it.
                if (hovered && click.button == 0) equipPressed = allowed; else { ClearEquipChoice(); if (click.button == 1) return; }
                click.Use(); return;
            }
            if (click.type == EventType.MouseUp && click.button == 0)
            {
                // Equips only when the release ends a press that started inside, the pointer is
                // still inside and equipping is allowed.
                bool chosen = equipPressed && allowed && hovered; equipPressed = false; click.Use(); if (chosen) Equip(flow, choice);
            }
        }

        /// <summary>
        /// The label is "Equip", a level requirement when only the level blocks it, or the apparel
        /// restriction. A shard also needs the slot to hold an equipped item, either current or
        /// legacy.
        /// </summary>
        static bool EquipmentAllowed(HudSnapshot model, Item choice, out string label)
        {
            bool allowed = ArmorPresentation.CanEquip(model.State, choice.Data);
            label = allowed ? "Equip" : KeeperApparelStyle.CanEquip(model.State, choice.Data)
                ? $"Requires level {ArmorPresentation.RequiredLevel(choice.Data)}" : KeeperApparelStyle.Restriction(choice.Data);
            if ((bool?)choice.Data?["armorShard"] == true && allowed
                && ArmorPresentation.Equipped(model.State, choice.Equipment.Slot) == null
                && !ArmorPresentation.Items(model.State, false).Exists(i => i.Legacy && i.Equipped && i.Slot == choice.Equipment.Slot))
            { allowed = false; label = $"Wear {ArmorPresentation.Label(choice.Equipment.Slot, model.State).ToLowerInvariant()} first"; }
            return allowed;
        }

        async Task Equip(GameFlow flow, Item choice)
        {
            // Set before the await so CanAct and the menu refuse input; finally clears it even if
            // the command throws.
            equipping = true;
            string owner = HudInventoryDrop.Identity(flow);
            ClearEquipChoice();
            try
            {
                JObject response = await flow.session.Command(ArmorPresentation.Command(choice.Equipment, true), "workshop-command");
                // The owner identity is compared after the await, so a reply for another account,
                // town or slot writes no message; a null response shows the session status
                // instead.
                if (owner == HudInventoryDrop.Identity(flow)) flow.workshop.mouse.message = response == null
                    ? flow.session.Status : (bool?)choice.Data?["armorShard"] == true ? $"Applied {choice.Name} · {(choice.Equipment.Slot == "weapon"
                    ? WeaponPresentation.BaseDamage(choice.Data) + " base damage." : choice.Equipment.Slot == "offhand" ? choice.Data["guardRating"] + " Guard." : choice.Equipment.BaseArmor + " base armor.")}" : $"Equipped {choice.Name}.";
            }
            finally { equipping = false; }
        }

        public Texture2D Icon(string id) => HudInventoryExtras.Icon(id);
    }

    public sealed class HudInventoryDrop
    {
        /// <summary>
        /// amount is the raw quantity text typed into the popup.
        /// </summary>
        string key, owner, message, amount = "1";
        bool pending;

        public bool Confirming => key != null;
        public bool Pending => pending;

        /// <summary>
        /// Only stackable trade kinds with a positive count can be dropped; quest items and other
        /// kinds are refused.
        /// </summary>
        public static bool Eligible(HudInventory.Item item)
        {
            return item != null && item.Count > 0 && (item.Kind == "Material" || item.Kind == "Food" || item.Kind == "Armor" || item.Kind == "Weapon" || item.Kind == "Shard" || item.Kind == "Currency");
        }

        /// <summary>
        /// Joins account id, town and slot with colons, used to notice a context switch while a
        /// drop is open or in flight.
        /// </summary>
        public static string Identity(GameFlow flow) => $"{(string)flow.session.Account?["id"]}:{flow.session.SelectedTownId}:{flow.session.SelectedSlot}";
        public void Cancel() { key = null; owner = null; message = null; }

        /// <summary>
        /// The item is looked up again from fresh contents, gems included, so a stale key is
        /// refused; setting key opens the quantity popup.
        /// </summary>
        public void Begin(GameFlow flow, HudSnapshot model, string itemKey, bool singleItem = false)
        {
            if (pending || !flow.session.CanDropItems || flow.session.IsWorking) return;
            HudInventory.Item item = HudInventory.Contents(model).FirstOrDefault(i => i.Key == itemKey);
            if (!Eligible(item)) return;
            owner = Identity(flow);
            key = item.Key;
            amount = "1";
            message = null;
            // A single spare item is dropped immediately when the player asks to get rid of it.
            if (item.Count == 1 || singleItem) Drop(flow, 1);
        }

        public void DrawHint(GameFlow flow, HudSnapshot model, HudInventory.Item item, bool showDragHint = true)
        {
            if (showDragHint)
                GUILayout.Label("Drag an item out of the bag to drop it beside your Keeper.", DialogTheme.Small);
            else GUILayout.Label("Drop this spare item beside your Keeper for anyone in town to collect. Its stats and moonshards stay with it.", DialogTheme.Body);
            if (!showDragHint)
            {
                bool enabled = GUI.enabled;
                // The drop button is enabled only for an eligible item in a shared town with
                // nothing pending or in progress.
                GUI.enabled &= Eligible(item) && flow.session.CanDropItems && !pending && !flow.session.IsWorking;
                if (GUILayout.Button("Drop selected item", DialogTheme.Primary)) Begin(flow, model, item.Key, true);
                GUI.enabled = enabled;
            }
            if (!flow.session.CanDropItems) { GUILayout.Label("Join a connected shared town to drop items.", DialogTheme.Small); return; }
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Small);
        }

        public void DrawPopup(GameFlow flow, HudSnapshot model, Rect bag, float width, float height)
        {
            if (key == null || pending) return;
            // The popup closes if the player changed account, town or slot, or the item is gone or
            // ineligible.
            if (owner != Identity(flow)) { Cancel(); return; }
            HudInventory.Item item = HudInventory.Contents(model).FirstOrDefault(i => i.Key == key);
            if (!Eligible(item)) { Cancel(); return; }
            // Placed 10 px right of the bag and clamped into a 320 by 300 box on screen; Max(8, …)
            // keeps it on screen on very small windows.
            bool dismissed = GameplayDialog.Begin(new Rect(Mathf.Clamp(bag.xMax + 10, 8, Mathf.Max(8, width - 328)),
                Mathf.Clamp(bag.y + 45, 8, Mathf.Max(8, height - 308)), 320, 300), $"Drop {item.Name}", true, true);
            GUILayout.Label($"You have {item.Count}. Anyone in this town can pick up the drop.", DialogTheme.Body);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Quantity", DialogTheme.Body, GUILayout.Width(75));
            // Text is limited to five characters.
            amount = GUILayout.TextField(amount, 5, GUILayout.Width(75));
            if (GUILayout.Button("All", GUILayout.Width(45))) amount = item.Count.ToString();
            GUILayout.EndHorizontal();
            bool enabled = GUI.enabled;
            // The quantity must parse and lie within 1..Count; with 10 held, "0" or "12" leaves
            // Drop disabled.
            bool chosen = int.TryParse(amount, out int quantity) && quantity >= 1 && quantity <= item.Count;
            GUI.enabled &= chosen && flow.session.CanDropItems && !flow.session.IsWorking;
            if (QuestActionButton.Draw("Drop", DialogTheme.Primary)) Drop(flow, quantity);
            GUI.enabled = enabled;
            if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Small);
            DialogTheme.EndDialog();
            // Cancelling after EndDialog keeps the dialog's layout groups balanced for this event.
            if (dismissed) Cancel();
        }

        /// <summary>
        /// Needs a clear ground spot near the player first. Key and owner are copied before the
        /// await; a result for a changed identity is dropped, and only an accepted drop clears key
        /// and closes the popup, while a refusal leaves it open with the status message.
        /// </summary>
        async Task Drop(GameFlow flow, int quantity)
        {
            if (pending || owner != Identity(flow)) return;
            if (!GroundDropPlacement.TryFind(flow.player.transform, out Vector3 position))
            { message = "Move to a clear floor or patch of ground first."; flow.workshop.mouse.message = message; return; }
            string itemKey = key;
            string identity = owner;
            pending = true;
            try
            {
                bool accepted = await flow.session.DropItem(itemKey, quantity, position);
                if (identity != Identity(flow)) return;
                message = flow.session.Status; flow.workshop.mouse.message = message;
                if (accepted) key = null;
            }
            finally { pending = false; }
        }
    }
}
