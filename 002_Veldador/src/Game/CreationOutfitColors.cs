/*
 * Draws the outfit colour controls for character creation and returns the resulting preview.
 * Female characters and the gentleman asset path go to their own drawers. Otherwise Draw walks the
 * male palette slots and shows either the clothing slots (clothing true) or the remaining ones.
 * Each change yields a fresh clone, so the preview passed in is not edited in place.
 */
using System;
using System.Linq;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
	// One colour slider per outfit slot.
	public static class CreationOutfitColors
	{
		/// <summary>
		/// Each picker keeps its own state between frames; shirt and blouse share the Shirt picker.
		/// </summary>
		static readonly ShirtColorPicker Shirt = new ShirtColorPicker();
		static readonly ShirtColorPicker Hat = new ShirtColorPicker();
		static readonly ShirtColorPicker Jacket = new ShirtColorPicker();
		static readonly ShirtColorPicker Parasol = new ShirtColorPicker();
		static readonly ShirtColorPicker Backpack = new ShirtColorPicker();

		public static JObject Draw(JObject preview, bool clothing)
		{
			bool female = (string)preview["character"] == "female";
			if (female) return NativeLadyCreation.Draw(preview, clothing);
			if (NativeGentlemanAssets.PlayerEnabled)
				return GentlemanColourCreation.Draw(preview, clothing);
			foreach (string slot in female ? OutfitPalette.Female : OutfitPalette.Male)
			{
				if (slot == "corsetOpacity")
				{
					// Corset opacity appears only on the non-clothing page; the other opacity
					// slots and the lace slot are not drawn here.
					if (!clothing) preview = FabricPicker.DrawOpacity(preview, "corset", "Corset", 100);
					continue;
				}
				if (slot == "dressOpacity" || slot == "parasolOpacity" || slot == "dressLace") continue;
				if (slot == "dressPattern" || slot == "parasolPattern")
				{
					bool dress = slot == "dressPattern";
					// The dress pattern appears on the clothing page and the parasol pattern on
					// the other.
					if (dress == clothing) preview = FabricPicker.Draw(preview, dress ? "dress" : "parasol");
					continue;
				}
				if ((slot == "shirt" || slot == "blouse" || slot == "laceSleeves" ||
				     slot == "dress" || slot == "pants" || slot == "shoes") != clothing) continue;
				if (slot == "hat")
				{
					string current = (string)preview["characterHat"] ?? "none";
					// KeeperHatPicker normalises the stored hat. If the style changes, the preview
					// is cloned before it is edited; a style of none also drops any saved hat
					// colour and hides the hat slider.
					string style = KeeperHatPicker.Style(current, female, true);
					if (style != current)
					{
						preview = (JObject)preview.DeepClone();
						preview["characterHat"] = style;
						if (style == "none") (preview["outfitColors"] as JObject)?.Remove("hat");
					}
					if (style == "none") continue;
				}
				string[] tones = OutfitPalette.Choices(female, slot);
				// An absent colour reads as Original, which WithColor stores by removing the key.
				string value = (string)preview["outfitColors"]?[slot] ?? "Original";
				if (slot == "laceSleeves" && ((string)preview["characterLook"])?.Contains("-bare") == true) continue;
				string label = slot == "laceSleeves" ? "Lace sleeve color" :
				    slot == "blouse" ? "Blouse color" : char.ToUpperInvariant(slot[0]) + slot.Substring(1) + " color";
				ShirtColorPicker native = slot == "parasol" ? Parasol : slot == "jacket" ? Jacket
				    : slot == "hat" ? Hat : (slot == "shirt" || slot == "blouse") ? Shirt : null;
				// Slots with no picker of their own fall back to CreationSlider with a swatch, and
				// Original gets no swatch.
				string next = native != null ? native.Draw(label, value, tones, slot == "parasol") :
				    CreationSlider.Draw(label, value, tones, null,
				        value == "Original" ? (Color?)null : OutfitPalette.Swatch(value));
				if (next != value) preview = WithColor(preview, slot, next);
			}
			if (female && !clothing)
			{
				string value = (string)preview["outfitColors"]?["backpack"] ?? "Original";
				string next = Backpack.Draw("Backpack color", value, OutfitPalette.Choices(true, "backpack"), true);
				if (next != value) preview = WithColor(preview, "backpack", next);
			}
			return preview;
		}

		internal static JObject WithColor(JObject draft, string slot, string next)
		{
			// The clone is edited, and outfitColors is created when missing, so draft is left
			// unchanged.
			JObject clone = (JObject)draft.DeepClone();
			JObject colors = (JObject)(clone["outfitColors"] ?? (clone["outfitColors"] = new JObject()));
			if (next == "Original") colors.Remove(slot);
			else colors[slot] = next;
			return clone;
		}
	}
}
