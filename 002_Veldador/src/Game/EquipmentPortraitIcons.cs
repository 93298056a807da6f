/*
 * Finds a portrait texture for an equipment slot and, for shop items that carry a dye, makes a
 * recoloured copy of it. BasePortrait checks a fixed list of resource paths from most to least
 * specific and returns the first hit. Load caches every Resources.Load result by path, misses
 * included. Dyed copies are made through ShopItemPreview and kept in a cache of at most 96
 * entries; they are destroyed on eviction or by ReleaseShopPortraits.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
	public static class EquipmentPortraitIcons {
		static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
		static readonly Dictionary<(Texture2D, string, int), Texture2D> dyed = new Dictionary<(Texture2D, string, int), Texture2D>();
		static readonly Queue<(Texture2D, string, int)> order = new Queue<(Texture2D, string, int)>();
		public static Texture2D Get(JObject item, string slot, bool female, JObject state = null, bool appearance = false) {
			var source = BasePortrait(item, slot, female, appearance);
			var dye = (string)item?["shopColor"];
			// A non-null dye means item is non-null, so the indexers below only ever read a real
			// item; armour shards are returned undyed.
			if (!source || dye == null || (bool?)item["armorShard"] == true) return source;
			return ShopPortrait(source, dye, (int?)item["shopFabricOpacity"] ?? 0);
		}
		static Texture2D ShopPortrait(Texture2D source, string dye, int opacity) {
			var key = (source, dye, opacity);
			if (dyed.TryGetValue(key, out var cached)) return cached;
			var preview = new ShopItemPreview(source);
			preview.Refresh(dye, opacity);
			// First in, first out: at 96 entries the oldest dyed texture is destroyed and removed
			// before the new key is added.
			if (order.Count >= 96) { var old = order.Dequeue();
				Object.Destroy(dyed[old]); dyed.Remove(old); }
			order.Enqueue(key);
			return dyed[key] = preview.Image;
		}
		internal static void ReleaseShopPortraits() {
			foreach (var image in dyed.Values) Object.Destroy(image);
			dyed.Clear(); order.Clear();
		}
		static Texture2D BasePortrait(JObject item, string slot, bool female, bool appearance) {
			// Merchandise art is tried first for any non-shard item, or for an empty slot when
			// drawing appearance; if that texture is missing, the checks below run.
			if ((bool?)item?["armorShard"] != true && (item != null || appearance)) {
				var source = Load("NativeMerchandise/" + (slot == "weapon" ? "weapon-knife" :
					(female ? "female-" : "male-") + slot));
				if (source) return source;
			}
			if (slot == "wardrobe")
				return Load("KeeperSelection/FemaleOutfits/Skirt-" +
					SkirtShape.Id(SkirtShape.Parse((string)item?["skirtStyle"])));
			if ((bool?)item?["armorShard"] == true)
				return HudInventoryExtras.Icon(HudInventoryExtras.UpgradeIconId(item));
			if (item != null && slot == "arms") {
				var details = item["inspectionDetails"] as JObject ?? item;
				var headwearStyle = HeadwearVariants.Normalize((string)details["headwearStyle"]);
				if (HeadwearVariants.ShelfPrefab(headwearStyle) != null)
					return Load("Headwear/" + headwearStyle + "-portrait");
				if (headwearStyle == "bonnet-black")
					return Load("Headwear/bonnet-" + BonnetAppearance.ColorName((string)details["quality"]) + "-portrait");
				if (headwearStyle != "standard") {
					var tier = (string)details["quality"];
					// Any quality other than fine or exquisite, including none, is treated as
					// sturdy; the same rule is used for brooches, boots and the generic portraits.
					if (tier != "fine" && tier != "exquisite") tier = "sturdy";
					return Load("Headwear/" + headwearStyle + "-" + tier + "-portrait");
				}
			}
			if (item != null && slot == "harness" && KeeperApparelStyle.IsBrooch(item)) {
				var details = item["inspectionDetails"] as JObject ?? item;
				var tier = (string)details["quality"];
				if (tier != "fine" && tier != "exquisite") tier = "sturdy";
				return Load("CorsetBrooch/portrait-" + tier);
			}
			if (item != null && slot == "harness" && VampireCoatEquipment.IsCoat(item)) return Load("VampireCoat/portrait");
			// Outfit pieces, whose id starts with outfit:, skip the tiered boot art.
			if (item != null && slot == "boots" && (!((string)item["id"] ?? "").StartsWith("outfit:"))) {
				var details = item["inspectionDetails"] as JObject ?? item;
				var tier = (string)details["quality"];
				if (tier != "fine" && tier != "exquisite") tier = "sturdy";
				var boots = Load("EquipmentPortraits/" + (female ? "female" : "male") + "-boots-" + tier);
				if (boots != null) return boots;
			}
			if ((item != null || appearance && slot == "weapon") &&
				(slot == "boots" || slot == "weapon")) {
				var illustratedSlot = slot == "boots" ? "boots" : "weapon-knife";
				var illustrated = Load("EquipmentPortraits/" + illustratedSlot);
				if (illustrated != null) return illustrated;
			}
			if (item != null && (slot == "arms" || slot == "harness" || slot == "belt" || slot == "gloves")) {
				var details = item["inspectionDetails"] as JObject ?? item;
				var quality = (string)details["quality"];
				if (quality != "fine" && quality != "exquisite") quality = "sturdy";
				var illustrated = Load("EquipmentPortraits/" + (female ? "female" : "male") + "-" + slot + "-" + quality);
				if (illustrated != null) return illustrated;
			}
			// The last resort for every slot is the companion coat icon for that slot.
			return Load("CompanionCoats/" + KeeperEquipmentPage.Icon(slot, female));
		}
		static Texture2D Load(string path) {
			// A null result is stored as well, so a missing path is looked up only once.
			if (!icons.TryGetValue(path, out var texture)) icons[path] = texture = Resources.Load<Texture2D>(path);
			return texture;
		}
	}
}
