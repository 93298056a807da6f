using UnityEngine;

namespace Veldador.Game {
// Freelancer item icons can carry the red torch overlay for Hot cookies; never
// prefix that overlay, which would interfere with opaque toolbar borders.  Food
// kind is already known from useGroups.json, so colour the action slot directly.
internal static class FoodCategoryStyle {
	private static readonly Color[] Colors = {
		new Color(.12f, .24f, .14f), new Color(.29f, .13f, .1f), new Color(.29f, .22f, .09f)
	};
	internal static Color Color(Newtonsoft.Json.Linq.JToken recipe) {
		int category = FoodSlotSelection.Category(recipe);
		// A negative category falls back to the dialog's raised colour; non-negative values index
		// this three-entry table.
		return category >= 0 ? Colors[category] : Veldador.UI.DialogTheme.Raised;
	}
	internal static void Fill(Rect rect, Newtonsoft.Json.Linq.JToken recipe) {
		GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true,
			0, Color(recipe), 0, 8);
	}
}
}
