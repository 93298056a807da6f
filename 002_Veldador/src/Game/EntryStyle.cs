/*
 * Builds all the shared entry-screen styles in one pass, the first time any of them is read, and
 * then hands them out from static fields. Button frames come from one loaded texture used in every
 * state. Selected and the choice styles are copies of Button with white text or smaller padding.
 * The two name styles feed DrawName's outlined label.
 */
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game {
	internal static class EntryStyle {
		static GUIStyle glass, button, selected, title, name, nameOutline, choice, selectedChoice;
		internal static GUIStyle Glass { get { Ensure(); return glass; } }
		internal static GUIStyle Button { get { Ensure(); return button; } }
		internal static GUIStyle Selected { get { Ensure(); return selected; } }
		internal static GUIStyle Title { get { Ensure(); return title; } }
		internal static GUIStyle Choice { get { Ensure(); return choice; } }
		internal static GUIStyle SelectedChoice { get { Ensure(); return selectedChoice; } }
		static void Ensure() {
			// glass is the first field set, so a non-null value means the whole set has already
			// been built.
			if (glass != null) return;
			glass = new GUIStyle(DialogTheme.Card);
			glass.normal.background = DialogTextures.Rounded(
				new Color(.035f, .065f, .075f, .68f), new Color(.68f, .63f, .47f, .6f), 10f);
			glass.hover.background = glass.normal.background;
			glass.active.background = glass.normal.background;
			glass.focused.background = glass.normal.background;
			button = new GUIStyle(DialogTheme.Primary) {
				border = new RectOffset(16, 16, 10, 10), fontSize = 16,
				padding = new RectOffset(32, 32, 18, 18), alignment = TextAnchor.MiddleCenter
			};
			button.normal.background = Resources.Load<Texture2D>("Hud/minimap-quest-frame");
			button.hover.background = button.normal.background;
			button.active.background = button.normal.background;
			button.focused.background = button.normal.background;
			button.normal.textColor = new Color(.94f, .85f, .63f);
			button.hover.textColor = Color.white;
			selected = new GUIStyle(button);
			selected.normal.textColor = Color.white;
			choice = new GUIStyle(button) {
				fontSize = 14, wordWrap = false, padding = new RectOffset(24, 24, 12, 12)};
			selectedChoice = new GUIStyle(choice);
			selectedChoice.normal.textColor = Color.white;
			title = new GUIStyle(DialogTheme.Title) { fontSize = 38 };
			name = new GUIStyle(DialogTheme.Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 26 };
			StaticName(name, new Color(.96f, .88f, .68f));
			nameOutline = new GUIStyle(name);
			StaticName(nameOutline, Color.black);
		}
		/// <summary>
		/// Gives every state one colour and no background, so the label neither changes on hover or
		/// press nor draws a box behind the text.
		/// </summary>
		static void StaticName(GUIStyle style, Color color) {
			foreach (var state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal,
				style.onHover, style.onActive, style.onFocused }) {
				state.textColor = color;
				state.background = null;
			}
		}
		internal static void DrawName(Rect rect, string text) {
			Ensure();
			// Draws the black copy at the eight surrounding offsets, two pixels apart, and then
			// the coloured name on top, which gives a solid outline.
			for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) if (x != 0 || y != 0) {
				var shadow = rect;
				shadow.position += new Vector2(x * 2f, y * 2f);
				GUI.Label(shadow, text, nameOutline);
			}
			GUI.Label(rect, text, name);
		}
		internal static void Quit() {
			Application.Quit();
		}
	}
}
