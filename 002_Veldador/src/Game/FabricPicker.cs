/*
 * Draws the pattern, damask opacity and lace controls for a dress or parasol. Returns the outfit
 * draft with any changed choices written back through CreationOutfitColors.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
	internal static class FabricPicker {
		static readonly string[] Patterns = { "Plain", "Corset damask" };
		static readonly string[] Opacities = { "0%", "10%", "20%", "30%", "40%", "50%", "60%", "70%", "80%", "90%", "100%" };
		internal static JObject DrawOpacity(JObject draft, string garment, string title, int fallback) {
			var stored = (string)draft["outfitColors"]?[garment + "Opacity"];
			// Stored opacity is rounded down to a tens step: "35" gives index 3 and shows 30%, and
			// picking 70% writes back "70".
			var current = (stored == null ? fallback : FabricFinish.Opacity(stored)) / 10;
			var value = CreationSlider.Draw(title + " damask opacity", Opacities[current], Opacities);
			return value == Opacities[current] ? draft
				: CreationOutfitColors.WithColor(draft, garment + "Opacity", value.TrimEnd('%'));
		}
		internal static JObject Draw(JObject draft, string garment) {
			var colors = draft["outfitColors"];
			var title = garment == "dress" ? "Dress" : "Parasol";
			var damask = (string)colors?[garment + "Pattern"] == "Damask";
			// The slider returns a label; only Corset damask counts as choosing damask.
			var chosen = CreationSlider.Draw(title + " fabric", damask ? Patterns[1] : Patterns[0], Patterns) == Patterns[1];
			// Turning damask off stores Original, which FabricFinish reads as no pattern.
			if (chosen != damask) draft = CreationOutfitColors.WithColor(draft, garment + "Pattern", chosen ? "Damask" : "Original");
			if (chosen) draft = DrawOpacity(draft, garment, title, FabricFinish.DefaultOpacity);
			if (garment == "dress") {
				var lace = (string)colors?["dressLace"] == "Lace";
				var value = GUILayout.Toggle(lace, "Lace overlay");
				if (value != lace) draft = CreationOutfitColors.WithColor(draft, "dressLace", value ? "Lace" : "Original");
			}
			return draft;
		}
	}
}
