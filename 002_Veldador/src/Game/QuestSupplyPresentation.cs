/*
 * Shows a quest's acceptance supplies and reward items as four-column icon grids. QuestSupplyRows
 * turns a server JArray into Item rows, caching them per array instance and skipping entries
 * without a positive quantity. Each slot gets a GUIContent whose tooltip is a prefixed token.
 * During Repaint, Items records the hovered item, and PaintTooltip, called later in the same
 * repaint pass, draws the framed tooltip only if Unity's current GUI.tooltip still matches that
 * token, then clears the hover state.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    static class QuestSupplyPresentation
    {
        const string TooltipPrefix = "quest-supply:";
        /// <summary>
        /// Weakly keyed, so a cached label is dropped when its Item is no longer referenced.
        /// </summary>
        static readonly ConditionalWeakTable<QuestSupplyRows.Item, GUIContent> Labels = new();
        static QuestSupplyRows.Item hovered;
        static bool hoveredFemale;
        static string hoveredToken;

        internal static void Acceptance(JObject chain, float width, bool female)
        {
            if (QuestSupplyRows.Read(chain?["acceptanceSupplies"]).Count == 0) return;
            QuestPanelStyle.Divider();
            GUILayout.Label("Given on acceptance", DialogTheme.Heading);
            Items(chain["acceptanceSupplies"], width, female);
        }

        internal static void Rewards(JObject step, float width, bool female)
        {
            // When XP or coins are positive, QuestPanelStyle.Rewards supplies the section.
            // Otherwise a heading appears only when reward items exist. Items runs either way and
            // returns early if there is nothing to show.
            if ((((int?)step?["xp"]) ?? 0) > 0 || (((int?)step?["coins"]) ?? 0) > 0) QuestPanelStyle.Rewards(step);
            else if (QuestSupplyRows.Read(step?["rewardItems"]).Count > 0)
            {
                QuestPanelStyle.Divider();
                GUILayout.Label(((bool?)step?["ending"]) == true ? "Rewards after turn-in" : "Rewards after this objective", DialogTheme.Heading);
            }
            Items(step?["rewardItems"], width, female);
            HomeRewardSummary.Draw(step);
        }

        static void Items(JToken token, float width, bool female)
        {
            var rows = QuestSupplyRows.Read(token);
            if (rows.Count == 0) return;
            const int columns = 4;
            float spacing = 12f;
            // Slot size is capped at 72. For example, width 300 gives (300 − 48) / 4 = 63, and 5
            // rows fill 2 lines, with empty frames drawn in the 3 leftover slots.
            float size = Mathf.Min(72f, (width - 48f) / columns);
            int lines = (rows.Count + columns - 1) / columns;
            var area = GUILayoutUtility.GetRect(width, lines * 74 + 8);
            for (int slot = 0; slot < lines * columns; slot++)
            {
                var row = new Rect(area.x + slot % columns * (size + spacing), area.y + 9 + slot / columns * 74, size, 60);
                HudArt.Frame(row, "action");
                if (slot >= rows.Count) continue;
                var item = rows[slot];
                var tip = Labels.GetValue(item, Tooltip);
                GUI.Box(row, tip, GUIStyle.none);
                // Hover is recorded only on Repaint, which is the same pass in which PaintTooltip
                // compares tokens.
                if (Event.current.type == EventType.Repaint && row.Contains(Event.current.mousePosition)) { hovered = item; hoveredFemale = female; hoveredToken = tip.tooltip; }
                MoonshardIconOverlay.Draw(new Rect(row.x + 6, row.y + 4, row.width - 12, 52), HudInventoryExtras.Icon(item.Icon), item.Equipment, female);
                // The quantity badge sits over the slot's top-right corner, extending beyond it.
                var pip = new Rect(row.xMax - 16, row.y - 9, 24, 24);
                GearCard.Frame(pip, DialogTheme.Base, DialogTheme.Border, 12);
                GUI.Label(pip, item.Badge, HudArt.Label(12, false, true, TextAnchor.MiddleCenter));
            }
        }

        static GUIContent Tooltip(QuestSupplyRows.Item item)
        {
            // The label carries only a tooltip token; the framed tooltip itself is painted by PaintTooltip.
            string tip = item.Tooltip;
            // An equipped bundled gem adds its own lines. The first flag is true for weapon or
            // offhand slots, the second only for offhand.
            if (item.Equipment?["bundledGem"] is JObject bundled)
                tip += "\n" + KeeperEquipmentTooltip.Gem(bundled, (string)item.Equipment["slot"] == "weapon" || (string)item.Equipment["slot"] == "offhand", (string)item.Equipment["slot"] == "offhand");
            return new GUIContent("", TooltipPrefix + tip);
        }

        internal static void PaintTooltip()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (hovered != null && GUI.tooltip == hoveredToken) QuestSupplyTooltip.Draw(hovered, hoveredFemale);
            // Hover state is cleared on every repaint, so a tooltip appears only while the pointer
            // stays over a slot.
            hovered = null; hoveredToken = null;
        }
    }

    static class QuestSupplyRows
    {
        internal sealed class Item
        {
            internal string Name, Icon, Count, Detail, Badge, Tooltip;
            internal JObject Equipment, Card;
        }

        internal static IReadOnlyList<Item> Read(JToken token)
        {
            // Any non-array token yields the shared empty list.
            return token is not JArray rows ? Empty : Cache.GetValue(rows, Build);
        }

        // Rows are built once per server array and reused on every frame after that.
        static readonly ConditionalWeakTable<JArray, List<Item>> Cache = new();
        static readonly List<Item> Empty = new();

        static List<Item> Build(JArray rows)
        {
            var items = new List<Item>();
            foreach (var row in rows)
            {
                var obj = row as JObject;
                int qty = ((int?)obj?["quantity"]) ?? 0;
                // Entries that are not objects, or whose quantity is missing or not positive, are
                // skipped. A quantity of 3 becomes Count "× 3" and Badge "3".
                if (qty <= 0) continue;
                var item = new Item { Name = (string)obj["name"] ?? "Quest item", Icon = (string)obj["icon"] ?? "item", Count = "× " + qty, Badge = qty.ToString(), Equipment = obj["equipment"] as JObject, Card = obj["card"] as JObject, Detail = (string)obj["detail"] ?? "" };
                item.Tooltip = item.Name + "\nQuantity: " + qty + "\n" + item.Detail;
                items.Add(item);
            }
            return items;
        }
    }
}
