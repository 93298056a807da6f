/*
 * Builds and draws the backpack's right-hand utility strip. Items turns the inventory contents
 * into a fixed row list, adding a zero-count placeholder for any listed currency the bag lacks; in
 * gem mode the list holds only the raw-shard row. Draw lays those rows out as tiles and hands each
 * tile's look to InventorySlotView. It registers drag-eligible tiles with the shared
 * InventoryDragGesture and returns the clicked key, or the incoming selection if nothing was
 * clicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Draws the backpack's right currency/shard utility strip.</summary>
    public static class InventoryFooter
    {
        /// <summary>
        /// Keys and Labels are parallel arrays that Items and Draw index with the same i, so they
        /// must stay the same length.
        /// </summary>
        static readonly string[] Keys = { "coins" };
        static readonly string[] Labels = { "Coins" };

        /// <summary>Returns whether the item is shown in the footer.</summary>
        public static bool Contains(HudInventory.Item item) { return Array.Exists(Keys, key => key == item.Key); }

        /// <summary>Supplies stable footer rows, synthesizing absent currencies at zero.</summary>
        public static List<HudInventory.Item> Items(HudSnapshot model, List<HudInventory.Item> contents, bool gems = false)
        {
            var result = new List<HudInventory.Item>();
            if (gems)
            {
                var item = contents.Find(value => value.Key == "raw-shard");
                result.Add(item ?? new HudInventory.Item { Key="raw-shard", Id="moonshards", Name="Raw moonshards", Kind="Shard", Count=0 });
                return result;
            }
            for (int i = 0; i < Keys.Length; i++)
            {
                var item = contents.Find(value => value.Key == Keys[i]);
                result.Add(item ?? new HudInventory.Item { Key=Keys[i], Name=Labels[i], Count=0, Id="coin", Kind="Currency" });
            }
            return result;
        }
        /// <summary>Draws each right-side utility tile and selects its shared detail slot.</summary>
        public static string Draw(HudSnapshot model, List<HudInventory.Item> contents, string selected, InventoryDragGesture drag, Vector2 panelOrigin, float scale, bool interactive, bool gems = false)
        {
            Rect strip = GUILayoutUtility.GetRect(0, 88, GUILayout.ExpandWidth(true));
            // The tile side is a fifth of the strip width left after fixed gaps, clamped to 1–60.
            // A 200-wide strip gives (200-62)/5 = 27.6, and a 400-wide strip gives 67.6, which is
            // clamped to 60.
            float side = Mathf.Clamp((strip.width - 8f - 30f - 24f) / 5f, 1f, 60f);
            var items = Items(model, contents, gems);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                float right = strip.xMax - 4f - side;
                var tile = new Rect(right, strip.y + 8f, side, side);
                InventorySlotView.Draw(tile, item, model, selected == item.Key, interactive);
                GUI.Label(new Rect(tile.x - 3f, tile.yMax + 1f, side + 6f, 18f), gems ? "Moonshards" : Labels[i], HudArt.Label(11, false, true));
                // Geometry is recorded only on Repaint, when layout rects are final. It is
                // converted to screen space by adding the panel origin and multiplying by the
                // scale, so it matches the points the gesture compares.
                if (interactive && Event.current.type == EventType.Repaint && HudInventoryDrop.Eligible(item))
                    drag.Tile(item.Key, new Rect((tile.position + panelOrigin) * scale, tile.size * scale));
                // An invisible button laid over the already drawn tile turns a click into the
                // returned selection.
                if (interactive && GUI.Button(tile, GUIContent.none, GUIStyle.none)) selected = item.Key;
            }
            return selected;
        }
    }
}
