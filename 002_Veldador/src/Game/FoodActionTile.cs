using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game {

// Action-bar food slot artwork: category fill, cooldown, icon and shadowed badges.
// Validation: empty/+/hover/ban cases in the diagram were projected again; the
// settings label color/position still needs the usual Freelancer screenshot.
internal static class FoodActionTile {
	internal static void Draw(Rect rect, JToken food, int action, int count, bool available, float cooldownFraction = 0) {
		HudArt.Frame(rect, "action");
		// Category identifies what the cookie heals.  It is the dominant fill, not
		// a Hot glyph cropped from a food icon atlas.
		FoodCategoryStyle.Fill(new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8), food);
		ActionCooldownVisual.DrawFill(rect, cooldownFraction, ActionCooldownVisual.Gold);
		// Empty regular slots show only "+"; spicy slots still draw their icon.
		if (count <= 0 && action < 3) {
			GUI.Label(rect, "+", HudArt.Label(24, false, true, TextAnchor.MiddleCenter));
			return;
		}
		var previous = GUI.color;
		if (!available) GUI.color = new Color(.35f, .35f, .35f);
		else if (rect.Contains(Event.current.mousePosition)) GUI.color = new Color(1, .94f, .8f);
		// Action-bar counts are reference slots. A zero page remains addressable
		// and opens Food inventory rather than behaving like an absent consumable.
		if (count == 0) GUI.color = new Color(.3f, .3f, .3f);
		HudArt.Icon(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10),
			FoodPresentation.Icon(food));
		GUI.color = previous;
	}
	internal static void Badges(Rect rect, int action, int count) {
		Badge(new Rect(rect.x + 4, rect.y + 2, rect.width - 8, 16),
			ActionPreferences.Label(action < 3 ? (HudBinding)(action + 2) : (HudBinding)(10 + action - 3)), TextAnchor.UpperLeft, 10);
		Badge(new Rect(rect.x + 4, rect.yMax - 19, rect.width - 8, 17),
			count.ToString(), TextAnchor.LowerRight, 12);
	}
	// Opaque multi-pass text is more legible than the supplied transparent paths.
	private static void Badge(Rect rect, string text, TextAnchor anchor, int size) {
		var style = HudArt.Label(size, false, true, anchor);
		var saved = GUI.color;
		// A black copy offset by one pixel is drawn first as a shadow under the text.
		GUI.color = Color.black;
		GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, style);
		GUI.color = saved;
		GUI.Label(rect, text, style);
	}
}
}
