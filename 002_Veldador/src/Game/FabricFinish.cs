/*
 * Works out damask or lace strength from the stored dye settings and applies the matching fabric
 * texture to a keeper model's garment materials, chosen by material name.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {
	public static class FabricFinish {
		internal const int DefaultOpacity = 30;
		public static int Opacity(string value) => int.TryParse(value, out var raw) ? Mathf.Clamp(raw, 0, 100) : DefaultOpacity;
		internal static int PatternOpacity(string garment, JObject dyes) {
			var value = (string)dyes?[garment + "Opacity"];
			// A corset with no stored opacity shows the full pattern (100); other garments show
			// none unless their pattern is Damask.
			return garment == "corset"
				? (value == null ? 100 : Opacity(value))
				: (string)dyes?[garment + "Pattern"] != "Damask" ? 0 : Opacity(value);
		}
		internal static void Apply(GameObject model, JObject dyes) {
			var materials = model.GetComponent<KeeperMaterials>();
			if (!materials) return;
			foreach (var t in materials.items) {
				if (!t) continue;
				string garment;
				switch (t.name) {
					case "Damask panels": garment = model.GetComponent<FemaleDress>() ? "corset" : null; break;
					case "Black dress lining": garment = "dress"; break;
					case "Black parasol fabric": garment = "parasol"; break;
					default: garment = null; break;
				}
				if (garment == null) continue;
				var opacity = PatternOpacity(garment, dyes);
				var lace = garment == "dress" && (string)dyes?["dressLace"] == "Lace";
				if (lace && dyes?[garment] != null) opacity = 0;
				Texture pattern = null;
				if (lace || opacity > 0)
					pattern = opacity == 100 && !lace ? ApparelPattern.Texture : Resources.Load<Texture2D>(
						"KeeperEquipment/FabricFinishes/" + (lace ? "lace-" : "damask-") + opacity);
				t.SetTexture("_BaseMap", pattern);
				// Surface relief follows opacity: at 50 the bump scale is .35 and the parallax
				// .0006.
				if (garment == "corset") { t.SetFloat("_BumpScale", .7f * opacity / 100f);
				t.SetFloat("_Parallax", .0012f * opacity / 100f); }
			}
		}
	}
}
