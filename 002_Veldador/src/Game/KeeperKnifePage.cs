/*
 * Draws the weapon tab: equipped and chosen knife cards, the base damage change, an equip button
 * and a grid of spare knives. The selection and message reset when the account, town or slot
 * changes. Equipping an inventory knife sends one workshop command. Choosing the outfit knife
 * first unequips a worn inventory knife and then saves a keeper preference. The submitting flag
 * blocks overlapping requests, and owner checks discard results after an identity change.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using System.Threading.Tasks;
using System.Linq;
using Veldador.UI;

namespace Veldador.Game {
/// <summary>Focused weapon selection. Owns local highlight/submit state.</summary>
public sealed class KeeperKnifePage {
	readonly HudInventoryDrop drops = new();
	string selected, identity, message;
	bool submitting;

	/// <summary>
	/// Builds a key from the account id, town and slot. Comparing it before and after each await
	/// shows whether the player switched.
	/// </summary>
	static string Owner(GameFlow flow) {
		return (string)flow.session.Account?["id"] + ":" + flow.session.SelectedTownId +
			":" + flow.session.SelectedSlot;
	}
	public void Draw(GameFlow flow, HudSnapshot model, float width) {
		string owner = Owner(flow);
		if (identity != owner) { identity = owner; selected = null; message = null; }
		var all = KeeperKnifeInventory.Items(model.State);
		var worn = all.FirstOrDefault(i => i.Equipped);
		var spares = all.Where(i => !i.Equipped).ToArray();
		var comparison = KeeperKnifeInventory.Recommend(model.State, all);
		// The choice is the kept selection if it is still a spare, otherwise the recommendation,
		// otherwise the first spare.
		var choice = spares.FirstOrDefault(i => i.Id == selected) ?? comparison ?? spares.FirstOrDefault();
		selected = choice?.Id;
		if (spares.Length == 0) {
			GUILayout.Label("Knife", DialogTheme.Heading);
			GearCard.Comparison(worn, "Equipped", model, width);
			GUILayout.Label("Equip a Knife Moonshard from inventory to set base damage.", DialogTheme.Body);
			return;
		}
		GUILayout.Label("Your knives", DialogTheme.Heading);
		GUILayout.Label("Main-hand weapon", DialogTheme.Eyebrow);
		GUILayout.Space(12f);
		KeeperKnifeCards.Comparison(worn, choice, choice != null && choice.Id == comparison?.Id, width, model);
		bool wasEnabled = GUI.enabled;
		// The previous GUI.enabled value is saved here and restored near the end of Draw.
		GUI.enabled &= !submitting && flow.session.Ready && !flow.session.IsWorking && !flow.session.Blocked;
		if (choice != null) {
			GUILayout.Space(10f);
			GearCard.DrawStatChange(WeaponPresentation.BaseDamage(choice.Data) -
				(worn == null ? 0 : WeaponPresentation.BaseDamage(worn.Data)), "base damage");
			bool usable = ArmorPresentation.CanEquip(model.State, choice.Data);
			bool buttonEnabled = GUI.enabled;
			GUI.enabled &= usable;
			// Equip is started without being awaited, and the submitting flag disables the
			// controls while it runs.
			if (GUILayout.Button(usable ? "Equip selected knife" :
				"Requires level " + ArmorPresentation.RequiredLevel(choice.Data), DialogTheme.Primary))
				Equip(flow, choice, worn);
			GUI.enabled = buttonEnabled;
		}
		if (comparison == null) {
			GUILayout.Label("No upgrade available among knives you can equip.", DialogTheme.Small);
		} else {
			GUILayout.Label("Recommended by base damage, then comparable gem strength. Compare gem effects before equipping.", DialogTheme.Small);
		}
		GUILayout.Label("Gems stay with their knife when you change equipment.", DialogTheme.Small);
		if (!string.IsNullOrEmpty(message)) GUILayout.Label(message, DialogTheme.Body);
		GUILayout.Space(14f); GUILayout.Label("Available knives", DialogTheme.Heading);
		// The grid returns the new selection, which the drop hint below and the next frame use.
		selected = ArmorItemGrid.Draw(spares, selected, model, width, comparison?.Id);
		var tooltipChoice = spares.FirstOrDefault(i => i.Id == selected);
		// The drop hint appears only for inventory knives. It is found by the "armor:" prefix plus
		// the item id.
		if (tooltipChoice != null && KeeperKnifeInventory.OutfitModel(tooltipChoice) == null)
			drops.DrawHint(flow, model, HudInventory.Contents(model, true).FirstOrDefault(i => i.Key == "armor:" + tooltipChoice.Id), false);
		GUI.enabled = wasEnabled;
		GUILayout.Space(12f); GUILayout.Label("Fit sockets at Tailoring · Manage moonshards at Lapidary", DialogTheme.Small);
	}

	async Task Equip(GameFlow flow, ArmorPresentation.Item choice, ArmorPresentation.Item worn) {
		// Repeats the session checks, since the session may have changed after the button was
		// drawn.
		if (submitting || !flow.session.Ready || flow.session.IsWorking || flow.session.Blocked) return;
		submitting = true; string owner = Owner(flow);
		try {
			string model = KeeperKnifeInventory.OutfitModel(choice);
			// Any choice that is not the outfit knife needs just one equip command.
			if (model == null) {
				var changed = await flow.session.Command(ArmorPresentation.Command(choice, true), "workshop-command");
				if (owner == Owner(flow))
					message = changed == null ? flow.session.Status : "Knife equipped. Previous knife is available below.";
				return;
			}
			// When switching to the outfit knife, a worn inventory knife is unequipped first. If
			// that command fails, the method stops and shows the session status.
			if (worn != null && KeeperKnifeInventory.OutfitModel(worn) == null) {
				var unequip = await flow.session.Command(ArmorPresentation.Command(worn, false), "workshop-command");
				if (owner != Owner(flow)) return;
				if (unequip == null) { message = flow.session.Status; return; }
			}
			if (owner != Owner(flow)) return;
			await flow.session.SaveKeeperPreference("weapon", new JValue(model));
			if (owner == Owner(flow)) message = flow.session.Status;
		} finally { submitting = false; }
	}
}
}
