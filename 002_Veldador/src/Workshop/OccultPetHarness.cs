/*
 * Dialog for fitting and removing gems in the Attack and Guard sockets of pet harnesses the player
 * already owns. The left column lists every design under petHarnesses grouped by kind; picking one
 * clears the chosen stone. The right side shows both sockets: a fitted socket offers paid removal
 * through "moon-extract", an empty one shows the inventory picker and a free "moon-set" with the
 * stone's effect and rank. Kind, design, stone, socket index and scroll persist between frames
 * until Reset.
 */
using System;
using Veldador.Game;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static Veldador.Workshop.WorkshopControllerGui;

namespace Veldador.Workshop {
	/// <summary>Private occult dialog for already-owned cosmetic harnesses.</summary>
	internal sealed class OccultPetHarness {
		readonly MooncraftInventoryPicker picker = new MooncraftInventoryPicker();
		string kind, design, stone;
		int index;
		Vector2 scroll;
		internal void Reset() {
			kind = design = stone = null;
			index = 0;
			scroll = Vector2.zero;
		}
		internal void Draw(Rect rect, JObject state, MooncraftDescriptions data, Action<string, JObject> command) {
			using (new GUI.GroupScope(rect)) {
				var harnesses = state["petHarnesses"] as JObject;
				// A missing or empty harness object shows the shop hint instead of the list.
				if (harnesses == null || !harnesses.HasValues) {
					MooncraftTheme.Text(new Rect(0, 0, rect.width, 80), "Buy a dog or cat harness at the apparel shop for 10 coins.", 17);
					return;
				}
				float list = rect.width * .38f;
				using (new GUILayout.AreaScope(new Rect(0, 0, list - 12, rect.height))) {
					// Position is read before the list is laid out and handed back with the scroll
					// view's size to RevealCurrent, which may adjust scroll.
					int mark = QuestControllerActions.Position;
					using (var look = new GUILayout.ScrollViewScope(scroll)) {
						scroll = look.scrollPosition;
						foreach (var kinds in harnesses.Properties()) {
							if (!(kinds.Value is JObject designs)) continue;
							foreach (var item in designs.Properties()) {
								bool active = kind == kinds.Name && design == item.Name;
								// Any kind other than "dog" is labelled Cat.
								string species = kinds.Name == "dog" ? "Dog" : "Cat";
								int opacity = (int?)item.Value["opacity"] ?? 0;
								// Opacity above zero shows as e.g. "Baroque 40%"; zero or missing
								// reads "Plain".
								string style = opacity > 0 ? "Baroque " + opacity + "%" : "Plain";
								if (LayoutButton(species + " - " + item.Value["color"] + " - " + style, MooncraftTheme.Tab(active), GUILayout.Height(44))) {
									kind = kinds.Name; design = item.Name; stone = null;
								}
							}
						}
					}
					QuestControllerActions.RevealCurrent(ref scroll, GUILayoutUtility.GetLastRect().size, mark);
				}
				// Also covers a selection that no longer exists in the current state.
				if (kind == null || !(harnesses[kind]?[design] is JObject bag)) {
					MooncraftTheme.Text(new Rect(list, 0, rect.width - list, 60), "Choose a harness.", 17);
					return;
				}
				using (new GUI.GroupScope(new Rect(list, 0, rect.width - list, rect.height))) {
					float width = rect.width - list;
					var sockets = bag["sockets"] as JArray;
					for (int i = 0; i < 2; i++) {
						string label = i == 0 ? "Attack" : "Guard";
						// A missing or short sockets array leaves that socket empty.
						var fitted = sockets != null && sockets.Count > i ? sockets[i] : null;
						string effect = (string)fitted?["moonshard"];
						string current = effect == null ? "Empty" : MooncraftCombination.Label(data, MooncraftCombination.Key(effect, (int?)fitted["rank"] ?? 1));
						var column = new Rect(i * width / 2f, 0, width / 2f - 4, 58);
						// Switching sockets clears the picked stone so it is not fitted into the
						// wrong one.
						if (Button(column, label + "\n" + current, MooncraftTheme.Tab(i == index))) { index = i; stone = null; }
						if (effect != null) {
							var art = MoonshardVisuals.Icon(effect);
							if (art != null) GUI.DrawTexture(new Rect(column.x + 5, column.y + 12, 32, 32), art, ScaleMode.ScaleToFit);
						}
					}
					var chosen = sockets != null && sockets.Count > index ? sockets[index] : null;
					bool fittedHere = (string)chosen?["moonshard"] != null;
					// Harnesses are addressed with the same armorId and socketIndex fields as
					// armor, e.g. "pet-harness:dog:<design>".
					var payload = new JObject {
						["armorId"] = "pet-harness:" + kind + ":" + design, ["socketIndex"] = index
					};
					// Index 1 is passed as the Guard flag when describing the effect.
					if (fittedHere) {
						MooncraftTheme.Text(new Rect(0, 208, width, 48), WeaponPresentation.HarnessEffect((string)chosen["moonshard"],
						(int?)chosen["rank"] ?? 1, index == 1), 16);
						int price = (int)data.Catalog["extractCoins"];
						MooncraftTheme.Text(new Rect(0, 76, width, 56), "Removal returns this gem to your bag at its fitted rank.", 16);
						if (MooncraftTheme.Button(new Rect(0, 146, width, 48), "Remove gem - " + price + " coins", ((int?)state["coins"] ?? 0) >= price))
							command("moon-extract", payload);
						return;
					}
					// The picker returns the chosen stone key, kept in stone so the choice
					// survives frames.
					stone = picker.Draw(new Rect(0, 72, width, 246), state, data, stone, true, index == 1, true);
					if (stone == null) return;
					string chosenEffect = MooncraftCombination.Effect(stone);
					int rank = MooncraftCombination.Rank(stone);
					MooncraftTheme.Text(new Rect(0, 322, width, 32), WeaponPresentation.HarnessEffect(chosenEffect, rank, index == 1), 16);
					// Fitting is enabled only when at least one stone of that effect and rank is
					// in stock.
					int owned = WorkshopSockets.Stock(state, chosenEffect, rank);
					if (MooncraftTheme.Button(new Rect(0, 360, width, 48), "Fit " + MooncraftCombination.Label(data, stone) + " - Free", owned > 0, true)) {
						payload["effect"] = chosenEffect;
						payload["rank"] = rank;
						command("moon-set", payload);
					}
				}
			}
		}
	}
}
