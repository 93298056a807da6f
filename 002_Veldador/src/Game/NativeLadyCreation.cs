/*
 * Draws one page of the lady's character-creation sliders and returns the preview JSON. The
 * preview is cloned before any edit, so the caller's object changes only through the returned one.
 * With clothing true, the page offers dress style and the boots, dress and blouse colours.
 * Otherwise it offers hat style; the hat, corset, gloves and parasol colours; then backpack
 * colours.
 */
using System;
using System.Linq;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
	public static class NativeLadyCreation
	{
		static readonly string[] Main = new[] { "Original" }.Concat(LadyApparelColours.Names).ToArray();
		static readonly string[] Trim = new[] { "Match main colour" }.Concat(LadyApparelColours.Names).ToArray();
		/// <summary>
		/// Index-aligned with LadyApparelColours.Parts and HasTrim, which take the same slot
		/// number.
		/// </summary>
		static readonly string[] Slots = { "hat", "corset", "boots", "dress", "blouse", "gloves", "parasol" };
		static Color Swatch(string value)
		{
			int i = Array.IndexOf(LadyApparelColours.Names, value);
			// Palette names use the lady's palette; any other value falls back to OutfitPalette.
			return i < 0 ? OutfitPalette.Swatch(value) : LadyApparelColours.Palette[i];
		}

		static readonly string[] Dresses = { "Bustle dress", "Cream bustle dress" }, Hats = { "Top hat", "No hat" };

		public static JObject Draw(JObject preview, bool clothing)
		{
			if (clothing)
			{
				// Any skirtStyle other than classic, including a missing one, shows as the plain
				// bustle dress, and choosing it writes bustle.
				string value = (string)preview["skirtStyle"] == "classic" ? Dresses[1] : Dresses[0];
				string pick = CreationSlider.Draw("Dress", value, Dresses);
				if (value != pick) { preview = (JObject)preview.DeepClone(); preview["skirtStyle"] = pick == Dresses[1] ? "classic" : "bustle"; }
			}
			else
			{
				string value = (string)preview["characterHat"] == "none" ? Hats[1] : Hats[0];
				string pick = CreationSlider.Draw("Hat", value, Hats);
				// A missing characterHat also shows as Top hat; choosing Top hat writes
				// black-top-hat.
				if (value != pick) { preview = (JObject)preview.DeepClone(); preview["characterHat"] = pick == Hats[0] ? "black-top-hat" : "none"; }
			}
			for (int i = 0; i < Slots.Length; i++)
			{
				if (clothing != (i == 2 || i == 3 || i == 4)) continue;
				// No hat colour is offered once the hat is removed.
				if (i == 0 && (string)preview["characterHat"] == "none") continue;
				string key = Slots[i], part = LadyApparelColours.Parts[i], old = (string)preview["outfitColors"]?[key] ?? "Original";
				// Gloves get no Original choice, and no swatch is shown while Original is
				// selected.
				string value = CreationSlider.Draw(part + " colour", old, i == 5 ? LadyApparelColours.Names : Main, swatch: old == "Original" ? null : Swatch(old));
				if (value != old) preview = CreationOutfitColors.WithColor(preview, key, value);
				if (LadyApparelColours.HasTrim(i))
				{
					old = (string)preview["outfitColors"]?[key + "Trim"] ?? Trim[0];
					string trimValue = CreationSlider.Draw(part + " trim", old, Trim);
					// Choosing Match main colour stores Original for the trim key.
					if (trimValue != old) preview = CreationOutfitColors.WithColor(preview, key + "Trim", trimValue == Trim[0] ? "Original" : trimValue);
					if (i == 0) GUILayout.Label("Trim: feather, band and brim edging.", DialogTheme.Small);
					if (i == 1) GUILayout.Label("Trim: top piping and vertical strips.", DialogTheme.Small);
					if (i == 5) GUILayout.Label("Trim: glove cuffs.", DialogTheme.Small);
				}
			}
			return clothing ? preview : BackpackColourChoices.Draw(preview);
		}
	}
}
