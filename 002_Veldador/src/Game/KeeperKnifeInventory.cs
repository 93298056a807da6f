/*
 * Lists the weapon entries for the knife page, picks a recommended upgrade and formats socket
 * labels. For a non-public state, Items also adds a fallback outfit built from a copy of the
 * character and mooncraft data. It then sorts the list by base damage, name and id. Recommend
 * relies on the Equipped flags that Items sets.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;

namespace Veldador.Game {
/// <summary>Knife equipment with the gear dialog's comparison and recommendation rules.</summary>
public static class KeeperKnifeInventory {
	public static string OutfitModel(ArmorPresentation.Item item) {
		return item?.Id == "outfit:weapon:knife" ? "knife" : null;
	}
	public static ArmorPresentation.Item[] Items(JObject state) {
		// Armor shards are dropped. For a null state or a public inspection, the list is returned
		// without the fallback and without sorting.
		var items = ArmorPresentation.Items(state, true).Where(i => i.Slot == "weapon" && (bool?)i.Data["armorShard"] != true).ToList();
		if (state == null || (bool?)state["publicInspection"] == true)
			return items.ToArray();
		// Only character and mooncraft are deep-cloned into a new object, so SocketLoadout.Outfit
		// reads copies rather than the live state.
		var saved = new JObject();
		saved["character"] = state["character"]?.DeepClone();
		saved["mooncraft"] = state["mooncraft"]?.DeepClone();
		bool wearingSaved = items.Any(i => i.Equipped);
		var fallback = SocketLoadout.Outfit(saved, "weapon");
		if (fallback != null)
			items.Add(new ArmorPresentation.Item {
				Id = (string)fallback["id"], Slot = "weapon", Name = (string)fallback["name"],
				Data = fallback, Equipped = !wearingSaved });
		return items
			.OrderByDescending(i => WeaponPresentation.BaseDamage(i.Data))
			.ThenBy(i => i.Name).ThenBy(i => i.Id).ToArray();
	}
	static JObject Socket(ArmorPresentation.Item item) {
		return ArmorPresentation.Sockets(item?.Data).FirstOrDefault();
	}
	/// <summary>
	/// Returns 0 when the first socket's effect is not allowed. Otherwise it returns the rank
	/// clamped to 1..3, with 1 as the default.
	/// </summary>
	static int GemRank(ArmorPresentation.Item item) {
		if (!WeaponPresentation.Allowed((string)Socket(item)?["moonshard"])) return 0;
		return Mathf.Clamp((int?)Socket(item)?["rank"] ?? 1, 1, 3);
	}
	// Base damage, then comparable gems. Never Equipped true.
	public static ArmorPresentation.Item Recommend(JObject state, ArmorPresentation.Item[] items) {
		// If nothing is worn, the damage bar is 0. For example, against a worn 10-damage knife
		// with a rank 1 warding gem, a 10-damage rank 2 warding knife qualifies, but a 10-damage
		// rank 3 fortune knife does not.
		var worn = items.FirstOrDefault(i => i.Equipped);
		int damage = worn == null ? 0 : WeaponPresentation.BaseDamage(worn.Data);
		var effect = (string)Socket(worn)?["moonshard"];
		// Inside a tie, a better identical gem is surfaced ahead of a changed effect.
		return items.Where(i => !i.Equipped && ArmorPresentation.CanEquip(state, i.Data) &&
			(WeaponPresentation.BaseDamage(i.Data) > damage || (WeaponPresentation.BaseDamage(i.Data) == damage &&
				GemRank(i) > GemRank(worn) && (GemRank(worn) == 0 || (string)Socket(i)?["moonshard"] == effect))))
			.OrderByDescending(i => WeaponPresentation.BaseDamage(i.Data)).ThenByDescending(GemRank).FirstOrDefault();
	}
	public static string SocketLabel(ArmorPresentation.Item item) {
		var socket = Socket(item);
		var effect = (string)socket?["moonshard"];
		if (string.IsNullOrEmpty(effect)) return socket == null ? "Socket: not fitted" : "Socket: empty";
		// Known effect keys get display names and any other key is shown unchanged. Rank defaults
		// to 1 and is not clamped here.
		string name = effect switch { "warding"=>"Warden", "renewal"=>"Renew", "vitality"=>"Vitality", "fortune"=>"Fortune", _=>effect };
		return name + " · Rank " + ((int?)socket["rank"] ?? 1);
	}
}
}
