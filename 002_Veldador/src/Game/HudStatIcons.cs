/*
 * Draws two clickable IMGUI HUD stats: an armor shield, and a regeneration heart with an upward
 * arrow painted in code. Each shows its value, opens the "Your Keeper" panel when clicked, and
 * shows a themed tooltip while hovered. The heart texture is built once and reused by later draws.
 */
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game {
public static class HudStatIcons {
	static readonly Color Green = new Color(.65f, .93f, .73f);
	static Texture2D recovery;

	internal static void DrawShield(Rect rect) {
		HudArt.Icon(rect, "guard");
	}

	public static void Armor(Rect rect, string value, HudPanels panels) {
		DrawShield(rect);
		HudArt.Text(new Rect(rect.x, rect.y - 2f, rect.width, rect.height),
			value, 12, false, true);
		// An empty, unstyled button makes the icon area clickable without drawing anything over
		// it.
		if (GUI.Button(rect, new GUIContent("", "Equipped armor: " + value), GUIStyle.none))
			panels.Show("Your Keeper");
		Tooltip(rect, "Equipped armor: " + value);
	}

	public static void Recovery(Rect rect, string value, HudPanels panels) {
		if (recovery == null) recovery = CreateRecovery();
		GUI.DrawTexture(rect, recovery);
		// The value goes in a 42×16 box centered under the icon, and the hover and click area
		// spans from the icon's top to that box's bottom. For example, an icon at (80,10,40,40)
		// gives a number box of (79,50,42,16) and a mouse area of x 79–121, y 10–66.
		Rect number = new Rect(rect.center.x - 21f, rect.yMax, 42f, 16f);
		Rect mouse = Rect.MinMaxRect(number.xMin, rect.yMin, number.xMax, number.yMax);
		Color previous = GUI.color;
		GUI.color = Green;
		HudArt.Text(number, value, 12, false, true);
		GUI.color = previous;
		if (GUI.Button(mouse, new GUIContent("", "Health regeneration: " + value +
			" recovery outside combat."), GUIStyle.none))
			panels.Show("Your Keeper");
		Tooltip(mouse, "Health regeneration: " + value + " recovery outside combat.");
	}

	static void Tooltip(Rect target, string text) {
		// Draws nothing unless the pointer is over the target; otherwise the box is pinned at x
		// 218, level with the target's top.
		if (!target.Contains(Event.current.mousePosition)) return;
		Rect box = new Rect(218, target.y, 330, 48);
		GUI.Box(box, GUIContent.none, DialogTheme.Panel);
		GUI.Label(new Rect(box.x + 12, box.y + 7, box.width - 24, box.height - 14),
			text, DialogTheme.Body);
	}

	static Texture2D CreateRecovery() {
		Vector2[] outline = {
			new Vector2(.100f, .340f), new Vector2(.120f, .230f), new Vector2(.200f, .160f),
			new Vector2(.300f, .160f), new Vector2(.400f, .250f), new Vector2(.500f, .160f),
			new Vector2(.600f, .160f), new Vector2(.680f, .230f), new Vector2(.700f, .340f),
			new Vector2(.670f, .450f), new Vector2(.400f, .780f), new Vector2(.130f, .450f)
		};
		Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) {
			name = "HUD regeneration heart and arrow", hideFlags = HideFlags.HideAndDontSave,
			filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
		};
		Color[] pixels = new Color[128 * 128];
		for (int y = 0; y < 128; y++) {
			for (int x = 0; x < 128; x++) {
				// Pixel centers are normalized to 0–1 with y flipped, so outline coordinates read
				// top-down in the displayed image.
				Vector2 point = new Vector2((x + .5f) / 128f, 1f - (y + .5f) / 128f);
				bool inside = false;
				float edge = 1f;
				// Even-odd test: each edge crossed by a rightward ray from the point toggles
				// inside, and the same loop tracks the distance to the nearest edge.
				for (int i = 0, previous = outline.Length - 1; i < outline.Length; previous = i++) {
					Vector2 a = outline[previous], b = outline[i];
					if ((a.y > point.y) != (b.y > point.y) &&
						point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
					edge = Mathf.Min(edge, Distance(point, a, b));
				}
				Color drawn = Color.clear;
				if (inside) drawn = edge < .025f ? Green : new Color(.16f, .40f, .29f);
				// Three strokes of half-width .028 paint an upward arrow with its tip at (.83,
				// .24), drawn over anything the heart put there.
				if (Distance(point, new Vector2(.83f, .78f), new Vector2(.83f, .24f)) < .028f ||
					Distance(point, new Vector2(.83f, .24f), new Vector2(.73f, .37f)) < .028f ||
					Distance(point, new Vector2(.83f, .24f), new Vector2(.93f, .37f)) < .028f)
					drawn = Green;
				pixels[y * 128 + x] = drawn;
			}
		}
		texture.SetPixels(pixels);
		texture.Apply(false, true);
		return texture;
	}

	/// <summary>
	/// Distance from p to segment ab; the projection is clamped, so points past either end measure
	/// to that endpoint.
	/// </summary>
	static float Distance(Vector2 p, Vector2 a, Vector2 b) {
		Vector2 segment = b - a;
		return Vector2.Distance(
			p, a + segment * Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude));
	}
}
}
