using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.Game;

namespace Veldador.Game {
/// <summary>Knife-specific comparison card. Shared layout comes from GearCard; no blade visuals
/// or combat maths belong here.</summary>
public static class KeeperKnifeCards {
	public static void Comparison(ArmorPresentation.Item worn,
		ArmorPresentation.Item selected, bool recommended, float width, HudSnapshot model) {
		// Two cards share the width less a 12 gap, each at least 100; at width 412 each card is
		// 200.
		float card = Mathf.Max(100f, (width - 12f) / 2f);
		using (new GUILayout.HorizontalScope()) {
			GearCard.Comparison(worn, "Equipped", model, card);
			GUILayout.Space(10f);
			GearCard.Comparison(selected, recommended ? "Recommended upgrade" : "Selected replacement",
				model, card);
		}
	}
}
}
