/*
 * Lays out the armor socket panel: equipped items appear as tiles in two rows of five, and the
 * selected item's socket actions are drawn in a details area. The selection is kept as an item id
 * plus a socket index across draws and is cleared by Reset.
 */
using System;
using Veldador.Game;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop {
    internal sealed class MooncraftArmor {
        private readonly OccultArmorCard card;
        private readonly OccultSocketActions actions;
        private string selectedId;
        private int selectedIndex;

        internal MooncraftArmor(MooncraftDescriptions definitions) {
            card = new OccultArmorCard(definitions);
            actions = new OccultSocketActions(definitions);
        }

        internal void Reset() {
            selectedId = null;
            selectedIndex = 0;
            actions.Reset();
        }

        internal float Height(JObject state) {
            return 678f;
        }

        internal static Rect Tile(float width, int index) {
            // Indices 0–4 fill the top row and 5 and up go to the second row at y 282; for
            // example, index 7 sits in column 2.
            return new Rect((index < 5 ? index : index - 5) * width / 5f,
                index < 5 ? 0 : 282, width / 5f - 4f, 264f);
        }

        internal void Draw(Rect rect, JObject state, string effect, Action<string, JObject> command) {
            ArmorPresentation.Item[] loadout = SocketLoadout.Equipped(state);
            ArmorPresentation.Item selected = Array.Find(loadout,
                item => item != null && item.Id == selectedId);
            // When the selected item is no longer equipped, the first equipped item is selected
            // with socket index 0.
            if(selected == null) {
                selected = Array.Find(loadout, item => item != null);
                selectedId = selected != null ? selected.Id : null;
                selectedIndex = 0;
            }
            using(new GUI.GroupScope(rect)) {
                for(int i = 0; i < loadout.Length; i++) {
                    // Passes the current socket index only for the selected tile; a non-negative
                    // result selects that item and index.
                    int index = card.Draw(Tile(rect.width, i), loadout[i], SocketLoadout.Slots[i],
                        state, loadout[i] != null && loadout[i].Id == selectedId ? selectedIndex : -1);
                    if(index < 0) continue;
                    selected = loadout[i];
                    selectedId = selected.Id;
                    selectedIndex = index;
                }
                MooncraftTheme.Fill(new Rect(0, 272, rect.width, 1), Veldador.UI.DialogTheme.Border);
                // Starts the details area two-fifths across, which leaves the first two second-row
                // tiles uncovered.
                Rect details = new Rect(rect.width * 2f / 5f + 12f, 282, rect.width * 3f / 5f - 12f, 396);
                if(selected != null) actions.Draw(details, selected, selectedIndex, state, effect, command);
                else MooncraftTheme.Text(details, "Equip gear in Your Keeper to work with its sockets.");
            }
        }
    }
}
