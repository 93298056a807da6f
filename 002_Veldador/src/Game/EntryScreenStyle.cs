/*
 * Lazily built IMGUI styles and textures for the entry screens, with helpers that draw the
 * feedback box, field labels, the highlighted row and the wordmark. Each style is built on first
 * access, kept in a static field and reused after that. Input borrows Action's backgrounds, and
 * the row highlight takes its size and borders from EntryStyle.Choice. The drawing helpers must
 * run inside OnGUI, and the layout overloads need an active GUILayout group.
 */
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game {
	internal static class EntryScreenStyle {
		internal const float ButtonWidth = 340f, ButtonHeight = 60f;
		static Texture2D crest, feedbackFill;
		static GUIStyle action, fieldLabel, heading, input, feedback, townHighlight;
		internal static GUIStyle Feedback {
			get {
				if (feedback != null) return feedback;
				feedback = new GUIStyle(DialogTheme.Body) {
					fontSize = 18, fontStyle = FontStyle.Normal, richText = false, alignment = TextAnchor.MiddleCenter,
					wordWrap = true, padding = new RectOffset(38, 38, 22, 22), margin = new RectOffset()};
				feedback.normal.textColor = DialogTheme.Text;
				return feedback;
			}
		}
		/// <summary>
		/// Empty text takes no space; other text takes its wrapped height, but never less than 76
		/// pixels, so a short message still fills the frame.
		/// </summary>
		internal static float FeedbackHeight(string text, float width) => string.IsNullOrEmpty(text)
			? 0f : Mathf.Max(76f, Feedback.CalcHeight(new GUIContent(text), width));
		internal static void DrawFeedback(Rect rect, string text) {
			if (string.IsNullOrEmpty(text)) return;
			if (feedbackFill == null) feedbackFill = DialogTextures.Rounded(
				DialogTheme.Base, Color.clear, 8f);
			// The fill is inset 16 pixels at each side and 8 at the top and bottom, so it sits
			// inside the ornamental frame drawn over it.
			GUI.DrawTexture(new Rect(rect.x + 16f, rect.y + 8f, rect.width - 32f, rect.height - 16f), feedbackFill);
			OrnamentalDialogFrame.Draw(rect, true);
			GUI.Label(rect, text, Feedback);
		}
		internal static void DrawFeedback(string text, float width) {
			if (!string.IsNullOrEmpty(text)) DrawFeedback(GUILayoutUtility.GetRect(
				width, FeedbackHeight(text, width), GUILayout.ExpandWidth(true)), text);
		}
		internal static GUIStyle Action => action ?? (action = new GUIStyle(EntryStyle.Button) {
			fontSize = 18, padding = new RectOffset(24, 24, 8, 8)
		});
		internal static void DrawTownHighlight(Rect row) {
			// Layout and input events are skipped; the highlight is drawn only in the repaint
			// pass.
			if (Event.current.type != EventType.Repaint) return;
			if (townHighlight == null) PrepareTownHighlight();
			townHighlight.Draw(row, false, false, false, false);
		}
		/// <summary>
		/// Builds a transparent texture the size of the Choice background with a tinted panel
		/// inside, covering rows 24 to height-21 and columns 42 to width-43. Its corners are cut
		/// diagonally: on the first row the edge sits 16 pixels further in (left 58), narrowing
		/// back to 42 by row 40. Alpha fades across the first pixel of each side edge, and Choice's
		/// borders are reused so the panel stretches like the row it highlights.
		/// </summary>
		static void PrepareTownHighlight() {
			var source = EntryStyle.Choice.normal.background;
			int width = source.width, height = source.height;
			var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) {
				name = "Server selection interior", hideFlags = HideFlags.HideAndDontSave};
			texture.wrapMode = TextureWrapMode.Clamp;
			texture.filterMode = FilterMode.Bilinear;
			var pixels = new Color[width * height];
			var tint = new Color(0.84f, 0.72f, 0.47f, 0.32f);
			for (int row = 24; row < height - 20; row++) {
				float corner = Mathf.Max(0, 16 - Mathf.Min(row - 24, height - 21 - row));
				float left = 42f + corner, right = width - 43 - corner;
				for (int x = Mathf.CeilToInt(left); x < right; x++) {
					var color = tint;
					color.a *= Mathf.Clamp01(Mathf.Min(x - left, right - x));
					pixels[row * width + x] = color;
				}
			}
			texture.SetPixels(pixels);
			// Builds no mipmaps and releases the CPU copy of the pixels after upload.
			texture.Apply(false, true);
			townHighlight = new GUIStyle {border = new RectOffset(
				EntryStyle.Choice.border.left, EntryStyle.Choice.border.right,
				EntryStyle.Choice.border.top, EntryStyle.Choice.border.bottom)};
			townHighlight.normal.background = texture;
		}
		internal static GUIStyle Input {
			get {
				if (input != null) return input;
				input = new GUIStyle(GUI.skin.textField) {
					fontSize = 16, border = new RectOffset(16, 16, 10, 10),
					padding = new RectOffset(48, 48, 18, 18), alignment = TextAnchor.MiddleLeft, wordWrap = false
				};
				// Every state of the text field reuses the action button's frame art, so inputs
				// and buttons share one look.
				input.normal.background = Action.normal.background;
				input.hover.background = Action.hover.background;
				input.focused.background = Action.focused.background;
				input.active.background = Action.active.background;
				input.normal.textColor = input.hover.textColor = DialogTheme.Text;
				input.focused.textColor = DialogTheme.Gold;
				return input;
			}
		}
		internal static GUIStyle FieldLabel => fieldLabel ?? (fieldLabel = new GUIStyle(DialogTheme.Heading) {
			fontSize = 24, alignment = TextAnchor.MiddleCenter, wordWrap = false
		});
		internal static GUIStyle Heading => heading ?? (heading = new GUIStyle(DialogTheme.Heading) {
			alignment = TextAnchor.MiddleCenter, fontSize = 24
		});
		internal static void DrawFieldLabel(string text) {
			var rect = GUILayoutUtility.GetRect(
				new GUIContent(text), FieldLabel, GUILayout.Height(38f));
			var shadow = new GUIStyle(FieldLabel);
			shadow.normal.textColor = Color.black;
			GUI.Label(new Rect(rect.x + 1f, rect.y + 2f, rect.width, rect.height), text, shadow);
			GUI.Label(rect, text, FieldLabel);
		}
		internal static void Crest(Rect rect) {
			if (crest == null) crest = Resources.Load<Texture2D>("DialogTheme/Crest");
			if (crest != null) GUI.DrawTexture(rect, crest, ScaleMode.ScaleToFit);
		}
		internal static void Brand() {
			var wordmark = new Rect(28f, 24f, 320f, 54f);
			var shadow = new GUIStyle(EntryStyle.Title);
			shadow.normal.textColor = Color.black;
			GUI.Label(new Rect(wordmark.x + 2f, wordmark.y + 2f, wordmark.width, wordmark.height), "Veldador", shadow);
			GUI.Label(wordmark, "Veldador", EntryStyle.Title);
			Crest(new Rect(28f, 78f, 260f, 34f));
		}
	}
}
