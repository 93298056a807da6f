/*
 * Turns equipment slot ids and item data into display labels, changing the wording to match the
 * character's sex, and lists the socket names for each slot.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Veldador.Game {
	public static class EquipmentLabels {
		static readonly Regex torsoName = new Regex(@"\bharness(es)?\b", RegexOptions.IgnoreCase);
		/// <summary>
		/// Only the exact lowercase value female counts; a null state or any other value reads as
		/// not female.
		/// </summary>
		public static bool Female(JObject state) => (string)state?["character"] == "female";
		public static string Slot(string slot, bool female) {
			switch (slot) {
				case "arms": return "Hat";
				case "harness": return female ? "Corset" : "Jacket";
				case "belt": return "Belt";
				case "gloves": return "Gloves";
				case "boots": return "Boots";
				case "offhand": return female ? "Parasol" : "Cane";
				case "weapon": return "Knife";
				default: return "Equipment";
			}
		}
		public static string Name(JObject item, bool female) {
			var name = (string)item?["name"];
			if (string.IsNullOrWhiteSpace(name)) return Slot((string)item?["slot"], female);
			// Named drops, and items outside the harness slot, keep their stored name unchanged.
			if (((bool?)item?["namedDrop"]).GetValueOrDefault() || (string)item?["slot"] != "harness") return name;
			// Matches harness or harnesses as a whole word, ignoring case. Only the case of the
			// first letter carries over, so for a female Iron Harness becomes Iron Corset and
			// HARNESSES becomes Corsets.
			return torsoName.Replace(name, match => {
				var replacement = (female ? "corset" : "jacket") + (match.Groups[1].Success ? "s" : "");
				return char.IsUpper(match.Value[0])
					? char.ToUpperInvariant(replacement[0]) + replacement.Substring(1) : replacement;
			});
		}
		/// <summary>
		/// Uses the nested armor object's naming rules first, then the row's own name, then Item.
		/// </summary>
		public static string RowName(JObject row, bool female) =>
			(row?["armor"] as JObject) is JObject armor ? Name(armor, female) : (string)row?["name"] ?? "Item";
		public static string[] Sockets(string slot, bool female) {
			switch (slot) {
				case "arms": return new[] { "Hatband setting 1", "Hatband setting 2" };
				case "gloves": return new[] { "Left glove", "Right glove" };
				case "harness": return female
					? new[] { "Upper corset setting", "Lower corset setting" }
					: new[] { "Left jacket setting", "Right jacket setting" };
				case "belt": return new[] { "Belt" };
				case "boots": return new[] { "Left boot", "Right boot" };
				case "offhand": return new[] { female ? "Parasol setting" : "Cane setting" };
				case "weapon": return new[] { "Knife setting" };
				default: return System.Array.Empty<string>();
			}
		}
	}
}
