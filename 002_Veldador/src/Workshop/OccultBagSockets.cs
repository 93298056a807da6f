/*
 * Lists the player's bag items and unequipped starter outfit pieces that carry gems, so a gem can
 * be removed or a moonshard split into Moondust for coins. Draw hands each frame's state to
 * Refresh, which rebuilds the sorted rows only when a different state object arrives; Add turns
 * each item into a row of socket cells with a label and an optional reason the cell is blocked.
 * Draw shows six rows per page, lets the player select one unblocked cell, and sends a
 * "moon-split" or "moon-extract" command for it. Selection, socket column and page carry across
 * frames; Reset clears the snapshot, rows, selection and page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.Game;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static Veldador.Workshop.WorkshopControllerGui;

namespace Veldador.Workshop {
	/// <summary>Occult recency page of the player's own loadout.</summary>
	internal sealed class OccultBagSockets {
		/// <summary>
		/// Rows per page, used for drawing, page clamping and the page counter.
		/// </summary>
		const int PerPage = 6;
		readonly MooncraftDescriptions catalog;
		/// <summary>
		/// Compared by reference, so a new JObject forces a rebuild even with equal contents, while
		/// the same object changed in place does not.
		/// </summary>
		JObject snapshot;
		Row selected;
		/// <summary>
		/// Column of the selected cell inside selected.cells; only meaningful while selected is
		/// non-null.
		/// </summary>
		int socketIndex;
		int page;
		bool female;
		readonly List<Row> rows = new List<Row>();
		internal OccultBagSockets(MooncraftDescriptions data) => catalog = data;
		internal void Reset() {
			snapshot = null; selected = null; rows.Clear(); page = 0;
		}
		void Refresh(JObject state) {
			if (ReferenceEquals(state, snapshot)) return;
			snapshot = state;
			female = EquipmentLabels.Female(state);
			// Ids of equipped items, skipped below so only unequipped items are listed.
			var owned = new HashSet<string>(SocketLoadout.Equipped(state).Where(i => i != null).Select(i => i.Id));
			// The old selection is kept so it can be matched against the rebuilt rows.
			var prior = selected; selected = null;
			rows.Clear();
			foreach (var item in ((state["armorItems"] as JObject) ?? new JObject()).Properties()) {
				if (item.Value is JObject armor && !owned.Contains(item.Name))
					Add(item.Name, EquipmentLabels.Name(armor, female), (string)armor["slot"], armor);
			}
			// Starter pieces are keyed like "outfit:boots" and hold a bare socket array rather
			// than a full item.
			var starterSet = (state["mooncraft"]?["outfitSockets"] as JObject);
			if (starterSet != null)
				foreach (var starter in starterSet.Properties()) {
					if (owned.Contains(starter.Name)) continue;
					if (!(starter.Value is JArray starterSockets)) continue;
					var starterKind = starter.Name == "outfit:boots" ? "boots" :
						starter.Name == "outfit:offhand" ? "offhand" :
						starter.Name == "outfit:weapon:knife" || starter.Name == "outfit:weapon:tactical" ? "weapon" :
						null;
					// Any other "outfit:X" key uses X as its kind only when
					// ArmorPresentation.Slots contains it; otherwise the entry is skipped.
					if (starterKind == null && starter.Name.StartsWith("outfit:", StringComparison.Ordinal)) {
						var slot = starter.Name.Split(':')[1];
						if (ArmorPresentation.Slots.Contains(slot)) starterKind = slot;
					}
					if (starterKind == null) continue;
					var starterSlot = starter.Name == "outfit:weapon:tactical" ? "Tactical knife" : EquipmentLabels.Slot(starterKind, female);
					// A minimal item object is built so Add reads starter sockets through the same
					// path as bag items.
					Add(starter.Name, starterSlot + " (starter gear)", starterKind, new JObject {
						["id"] = starter.Name, ["slot"] = starterKind, ["sockets"] = starterSockets
					});
				}
			// Ordinal sort by display name, ties broken by id, so rows keep the same order across
			// rebuilds.
			rows.Sort((a, b) => {
				int c = string.CompareOrdinal(a.name, b.name);
				return c == 0 ? string.CompareOrdinal(a.id, b.id) : c;
			});
			// The selection survives only if the same item still has the same gem and rank in that
			// socket and the cell is not blocked; after an extraction the cell no longer matches,
			// so the selection drops.
			if (prior != null) {
				var old = prior.cells[socketIndex];
				selected = rows.Find(r => r.id == prior.id && socketIndex < r.cells.Length &&
					r.cells[socketIndex].effect == old.effect && r.cells[socketIndex].rank == old.rank &&
					r.cells[socketIndex].blocked == null);
			}
			// Without a selection the page is clamped to the last page, e.g. 13 rows give (12)/6 =
			// 2, and 0 rows give page 0; with one it jumps to the page holding it, e.g. index 7 is
			// page 1.
			page = selected == null ? Mathf.Clamp(page, 0, Math.Max(0, (rows.Count - 1) / PerPage)) : rows.IndexOf(selected) / PerPage;
		}
		void Add(string id, string name, string slot, JObject item) {
			// Items flagged armorShard get a single "Bundled gem" cell read from bundledGem
			// instead of per-slot sockets.
			bool split = (bool?)item["armorShard"] == true;
			var cells = new Cell[(split ? new[] { "Bundled gem" } : WorkshopSockets.Labels(slot, snapshot)).Length];
			bool filled = false;
			for (int i = 0; i < cells.Length; i++) {
				var socket = split ? item["bundledGem"] as JObject : WorkshopSockets.Socket(item, i);
				var effect = (string)socket?["moonshard"];
				// A gem counts only if the catalog knows its effect; unknown effects show as
				// empty.
				bool has = !string.IsNullOrEmpty(effect) && catalog.Effects[effect] != null;
				int rank = (int?)socket?["rank"] ?? 1; filled |= has;
				// Labels: a recognized gem shows name and rank, a shard without one shows its
				// Moondust yield, a missing socket "Not fitted", otherwise "Empty".
				cells[i] = new Cell {
					effect = has ? effect : null, rank = rank,
					label = has ? catalog.Name(effect) + " · Rank " + rank : split ? "1 Moondust" : socket == null ? "Not fitted" : "Empty"
				};
				// Only actionable cells get a blocking reason, checked in order: gem stack at
				// 9999, Moondust at 999, then coins; with a price of 50 and 30 coins the cell
				// reads "Need 20 more coins".
				if (has || split) {
					int cost = (int)catalog.Catalog[split ? "splitCoins" : "extractCoins"] - ((int?)snapshot["coins"] ?? 0);
					if (has && WorkshopSockets.Stock(snapshot, effect, rank) >= 9999) cells[i].blocked = "Gem stack full";
					else if (split && (int?)snapshot["inventory"]?["moondust"] >= 999) cells[i].blocked = "Moondust stack full";
					else if (cost > 0) cells[i].blocked = "Need " + cost + " more coins";
				}
			}
			// Items with no recognized gem are dropped unless they are shards, which can always be
			// split.
			if (filled || split) rows.Add(new Row {
				id = id, name = name, slot = slot, item = item, cells = cells, split = split,
				grade = (WeaponPresentation.Quality(item) ?? "Standard") + " · Lv " + ArmorPresentation.RequiredLevel(item)
			});
		}
		internal void Draw(Rect rect, JObject state, Action<string, JObject> command) {
			Refresh(state);
			using (new GUI.GroupScope(rect)) {
				float width = rect.width, iconCol = width * .22f;
				if (rows.Count == 0) {
					MooncraftTheme.Text(new Rect(0, 16, width, 60), "No moonshards or gem-bearing items in your bag.", 17);
					return;
				}
				MooncraftTheme.Text(new Rect(8, 4, width * .36f, 30), "Item", 17, bold: true);
				MooncraftTheme.Text(new Rect(width * .36f, 4, width * .18f, 30), "Quality / Level", 17, bold: true);
				// Only two socket columns are drawn; any cell past index 1 is not shown.
				for (int c = 0; c < 2; c++) MooncraftTheme.Text(new Rect(width * .55f + c * iconCol, 4, iconCol, 30), "Socket " + (c + 1), 17, bold: true);
				for (int row = page * PerPage; row < Math.Min(rows.Count, (page + 1) * PerPage); row++) {
					var entry = rows[row];
					// Vertical slot within the page, e.g. row 8 on page 1 sits at 38 + 2 × 70 =
					// 178.
					float y = 38 + row % PerPage * 70;
					MooncraftTheme.Box(new Rect(0, y, width, 66), DialogTheme.Raised, DialogTheme.Border, 8);
					GUI.Box(new Rect(4, y + 3, 60, 60), GUIContent.none, ArmorQualityStyle.Card(DialogTheme.Card, entry.item));
					var portrait = EquipmentPortraitIcons.Get(entry.item, entry.slot, female, state);
					if (portrait != null) GUI.DrawTexture(new Rect(7, y + 6, 54, 54), portrait, ScaleMode.ScaleToFit);
					MooncraftTheme.Text(new Rect(72, y + 9, width * .36f - 80, 52), entry.name, 16, ArmorQualityStyle.Text(entry.item));
					MooncraftTheme.Text(new Rect(width * .36f, y + 18, width * .18f, 42), entry.grade, 16);
					for (int c = 0; c < 2; c++) {
						var cell = c < entry.cells.Length ? entry.cells[c] : null;
						var r = new Rect(width * .55f + c * iconCol, y + 5, iconCol - 6, 56);
						// Non-actionable cells are plain text; a missing cell shows a dash. Shard
						// cells stay actionable even without a gem.
						if (cell == null || cell.effect == null && !entry.split) MooncraftTheme.Text(new Rect(r.x + 8, y + 18, r.width - 10, 40), cell != null ? cell.label : "—", 16);
						else if (cell.blocked != null) {
							var dim = new Color(0.69f, 0.71f, 0.72f);
							MooncraftTheme.Box(r, DialogTheme.Base, DialogTheme.Border, 8);
							MooncraftTheme.Text(new Rect(r.x + 6, r.y + 9, 36, 38), "◆", 27, dim); // dimmed, unselectable
							MooncraftTheme.Text(new Rect(r.x + 44, r.y + 3, r.width - 47, 50), cell.label + "\n" + cell.blocked, 14, dim);
						} else {
							if (Button(r, GUIContent.none, MooncraftTheme.Tab(ReferenceEquals(selected, entry) && socketIndex == c))) {
								selected = entry; socketIndex = c;
							}
							if (cell.effect != null) MooncraftTheme.Image(new Rect(r.x + 4, r.y + 9, 38, 38), "socket-" + cell.effect);
							else HudArt.Icon(new Rect(r.x + 4, r.y + 9, 38, 38), "moondust");
							MooncraftTheme.Text(new Rect(r.x + 46, r.y + 7, r.width - 49, 46), cell.label, 15);
						}
					}
				}
				if (rows.Count > PerPage) {
					if (MooncraftTheme.Button(new Rect(0, 468, 120, 38), "Previous", page > 0)) { page--; selected = null; }
					// Page count rounds up, e.g. 13 rows give 3 pages.
					MooncraftTheme.Center(new Rect(124, 474, 120, 28), page + 1 + " / " + ((rows.Count + PerPage - 1) / PerPage));
					if (MooncraftTheme.Button(new Rect(248, 468, 120, 38), "Next", (page + 1) * PerPage < rows.Count)) { page++; selected = null; }
				}
				if (selected == null) {
					MooncraftTheme.Text(new Rect(0, 528, width, 40), "Select a gem to recover it, or a moonshard to turn into 1 Moondust.", 16); return;
				}
				// The full price is shown here, not the shortfall computed in Add.
				int cost = (int)catalog.Catalog[selected.split ? "splitCoins" : "extractCoins"];
				int coins = (int?)state["coins"] ?? 0;
				// Decides whether a split also returns a gem or only gives Moondust.
				bool hasGem = selected.cells[socketIndex].effect != null;
				MooncraftTheme.Text(new Rect(0, 520, width, 44), selected.name + (selected.split ? " · " : " · Socket " + (socketIndex + 1) + " · ") + selected.cells[socketIndex].label, 17);
				MooncraftTheme.Text(new Rect(0, 566, width, 36), coins < cost ? "Need " + (cost - coins) + " more coins."
					: selected.split ? (hasGem ? "Destroys this moonshard. Returns its unchanged gem and gives 1 Moondust." : "Destroys this moonshard and gives 1 Moondust.")
					: "Returns the gem to your bag at its current rank. The item stays unequipped.", 16);
				// The action needs the mooncraft unlock and enough coins; the command carries the
				// item id and socket column.
				bool unlocked = (bool?)state["mooncraft"]?["unlocked"] == true;
				if (MooncraftTheme.Button(new Rect(0, 612, 310, 50), (selected.split ? hasGem ? "Split moonshard" : "Make Moondust" : "Remove gem") + " · " + cost + " coins", unlocked && coins >= cost, true))
					command(selected.split ? "moon-split" : "moon-extract", new JObject { ["armorId"] = selected.id, ["socketIndex"] = socketIndex });
			}
		}
		/// <summary>
		/// A non-null blocked makes the cell unselectable; effect is null when no recognized gem
		/// sits there.
		/// </summary>
		sealed class Cell { internal string effect, label, blocked; internal int rank; }
		sealed class Row { internal string id, name, slot, grade; internal JObject item; internal bool split; internal Cell[] cells; }
	}
}
