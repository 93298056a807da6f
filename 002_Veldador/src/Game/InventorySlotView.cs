/*
 * Paints one inventory tile with immediate-mode GUI calls. Items with data get a quality-tinted
 * rounded background; other items get the themed frame. The icon, an optional gem rank and a round
 * count badge follow. When hover is allowed and the pointer is over the tile, a tooltip chosen by
 * item kind is shown.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Draws one inventory tile with its icon, count badge and hover detail.</summary>
    static class InventorySlotView
    {
        internal static void Draw(Rect rect, HudInventory.Item item, HudSnapshot model, bool selected, bool hover)
        {
            if (item.Data != null)
            {
                Fill(rect, ArmorQualityStyle.Accent(item.Data), 12f);
                Fill(new Rect(rect.x + 3, rect.y + 3, rect.width - 6, rect.height - 6), selected ? Veldador.UI.DialogTheme.Raised : Veldador.UI.DialogTheme.Base, 9f);
            } else { if (selected) GUI.Box(rect, GUIContent.none, Veldador.UI.DialogTheme.SelectedTile); HudArt.Frame(rect, "action"); }
            Texture2D icon = item.Data != null ? EquipmentPortraitIcons.Get(item.Data, (string)item.Data["slot"], EquipmentLabels.Female(model.State), model.State)
                : HudInventoryExtras.Icon(item.Id);
            Color originalColor = GUI.color;
            // An empty shard slot draws its icon at 38% opacity. The previous GUI colour is
            // restored right after, so later drawing is unaffected.
            if (item.Kind == "Shard" && item.Count == 0) GUI.color = new Color(1f, 1f, 1f, 0.38f);
            MoonshardIconOverlay.Draw(new Rect(rect.x+9, rect.y+8, Mathf.Max(1, rect.width-18), Mathf.Max(1, rect.height-16)), icon, item.Data, EquipmentLabels.Female(model.State));
            GUI.color = originalColor;
            if (item.GemRank != null) GUI.Label(new Rect(rect.x+5, rect.yMax-20, 40, 18), item.GemRank, HudArt.Label(12, false, true));
            var badge = new Rect(rect.xMax-22, rect.y-7, 30, 30);
            Fill(badge, Veldador.UI.DialogTheme.Border, 15f);
            Fill(new Rect(badge.x+1, badge.y+1, 28, 28), Veldador.UI.DialogTheme.Base, 14f);
            // Counts from 10,000 up are abbreviated: 12,345 becomes "12.3k" and 1,500,000 becomes
            // "1.5m", while 9,999 stays whole. Labels longer than three characters drop to a
            // smaller font.
            string label = item.Count >= 1000000 ? (item.Count/1000000f).ToString("0.#") + "m" : item.Count >= 10000 ? (item.Count/1000f).ToString("0.#") + "k" : item.Count.ToString();
            GUI.Label(badge, label, HudArt.Label(label.Length > 3 ? 10 : 13, false, true));
            // The badge overhangs the tile's top-right corner, so hovering either rectangle shows
            // the tooltip.
            if (hover && (rect.Contains(Event.current.mousePosition) || badge.Contains(Event.current.mousePosition)))
            {
                if (item.Equipment != null && item.Kind != "Apparel") KeeperEquipmentTooltip.HoverGear(item.Equipment, model);
                else KeeperEquipmentTooltip.HoverItem(item, icon);
            }
        }
        /// <summary>
        /// Draws a solid rounded rectangle by tinting Unity's white texture with the given colour
        /// and corner radius.
        /// </summary>
        static void Fill(Rect rect, Color color, float radius)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);
        }
    }
}
