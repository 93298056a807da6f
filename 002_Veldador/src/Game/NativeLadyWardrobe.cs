/*
 * Keeps a private copy of the character's JSON state and applies it to a body. It sets which
 * garments show, the dress variant, the colour indices for LadyApparelColours, and the fabric and
 * trim colours of each renderer. An armour piece equipped in a slot's paired armour slot overrides
 * both visibility and colour.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
	public sealed class NativeLadyWardrobe
	{
		static readonly string[] Slots = { "hat", "corset", "boots", "dress", "blouse", "gloves", "parasol", "backpack" };
		/// <summary>
		/// Parallel to Slots; the null entries, blouse and backpack, take their colours only from
		/// outfitColors.
		/// </summary>
		static readonly string[] ArmorSlots = { "arms", "harness", "boots", "wardrobe", null, "gloves", "offhand", null };
		JObject state = new();
		readonly int[] main = new int[8], trim = new int[8]; readonly MaterialPropertyBlock block = new();

		public void SetState(JObject value) => state = value == null ? new JObject() : (JObject)value.DeepClone();
		bool Worn(string slot, bool baseline)
		{
			if (ArmorPresentation.Equipped(state, slot) != null) return true;
			// A baseline garment stays worn unless mooncraft.storedStarter marks its slot true.
			return baseline && (bool?)state["mooncraft"]?["storedStarter"]?[slot] != true;
		}
		public void ApplyBody(GameObject body)
		{
			var colours = state["outfitColors"] as JObject;
			bool hatVisible = Worn("arms", ((string)state["characterHat"] != "none" && state["characterHat"] != null) || colours?["hat"] != null);
			bool glovesVisible = Worn("gloves", colours?["gloves"] != null);
			bool corsetVisible = Worn("harness", true);
			bool bootVisible = Worn("boots", true);
			int dress = (string)state["skirtStyle"] == "classic" ? 0 : 1;
			body.GetComponent<LadyDressVariants>().Select(dress);
			body.GetComponent<LadyWardrobeSet>().Apply(true, glovesVisible, corsetVisible);
			body.GetComponent<LadyBootSet>().Apply(bootVisible);
			body.GetComponent<LadyAttachmentSet>().Apply(hatVisible, true, 0);

			string[] worn = new string[8], wornTrim = new string[8];
			for (int i = 0; i < Slots.Length; i++)
			{
				var armor = ArmorSlots[i] == null ? null : ArmorPresentation.Equipped(state, ArmorSlots[i]);
				worn[i] = (string)armor?["shopColor"] ?? (string)colours?[Slots[i]];
				// When armour supplies a main colour, its trim comes only from shopTrimColor, even
				// if that is missing.
				wornTrim[i] = armor?["shopColor"] != null ? (string)armor["shopTrimColor"] : (string)colours?[Slots[i] + "Trim"];
				main[i] = worn[i] == null ? -1 : Index(worn[i]);
				trim[i] = wornTrim[i] == null ? -1 : Index(wornTrim[i]);
			}
			var colourSetter = body.GetComponent<LadyApparelColours>(); colourSetter.Apply(main, dress, trim);
			foreach (var target in colourSetter.targets)
			{
				// GetPropertyBlock overwrites the shared block with this renderer's values, so
				// settings from the previous target do not carry over.
				int i = target.category; target.renderer.GetPropertyBlock(block);
				if (worn[i] != null)
					block.SetColor("_Fabric", ColorFor(worn[i]));
				// Slots with trim fall back to the main colour when no trim is chosen.
				string color = LadyApparelColours.HasTrim(i) ? wornTrim[i] ?? worn[i] : worn[i];
				if (color != null) block.SetColor("_Trim", ColorFor(color));
				target.renderer.SetPropertyBlock(block);
			}
		}
		static int Index(string value)
		{
			if (string.IsNullOrEmpty(value) || value == "Original" || value == "Match main colour") return -1;
			int found = Array.IndexOf(LadyApparelColours.Names, value);
			// Names not in the palette map to index 0, while empty, Original and Match main colour
			// map to -1.
			return found >= 0 ? found : 0;
		}
		static Color ColorFor(string value)
		{
			int i = Array.IndexOf(LadyApparelColours.Names, value);
			return i < 0 ? OutfitPalette.Swatch(value) : LadyApparelColours.Palette[i];
		}
	}
}
