/*
 * Draws a stepped option slider in immediate-mode GUI: a title and the current value on one row,
 * then ‹ and › buttons around a track with one tick per option. Draw reserves a layout rect,
 * handles mouse and keyboard input for its own control id, and returns the option chosen during
 * this event. Callers therefore have to store the result and pass it back as selected on the next
 * frame.
 */
using System;
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
	// One character visual is chosen at a time. A slider preserves the exact
	// Original-to-final-appearance sequence without adding a feature-specific
	// popup: ‹/› and arrow keys change one tick, while a thumb click jumps there.
	internal static class CreationSlider
	{
		static readonly Color Rail = new Color(0.48f, 0.53f, 0.54f);
		static readonly Color Gold = new Color(0.84f, 0.72f, 0.47f);

		public static string Draw(
			string title, string selected, string[] options, Func<string, string> label = null, Color? swatch = null,
			GUIStyle titleStyle = null, GUIStyle valueStyle = null)
		{
			// An unknown or null selection shows the first option; options must be non-empty, or
			// the indexing below throws.
			int index = Mathf.Max(0, Array.IndexOf(options, selected));
			titleStyle = titleStyle ?? DialogTheme.Eyebrow;
			valueStyle = valueStyle ?? DialogTheme.Body;
			// Row height is the taller text line (at least 20) plus 23 for the strip holding the
			// buttons and track.
			float rowBase = Mathf.Max(20f, titleStyle.lineHeight, valueStyle.lineHeight) + 23f;
			var rect = GUILayoutUtility.GetRect(1f, rowBase, GUILayout.ExpandWidth(true));
			float titleHeight = Mathf.Max(20f, titleStyle.lineHeight, valueStyle.lineHeight);
			float titleWidth = rect.width * 0.48f;
			GUI.Label(new Rect(rect.x, rect.y, titleWidth, titleHeight), title, titleStyle);
			string valueText = label?.Invoke(options[index]) ?? options[index];
			// The value is right-aligned with 4 px padding, and the swatch sits 15 px to its left
			// and is painted only during Repaint.
			float valueWidth = valueStyle.CalcSize(new GUIContent(valueText)).x + 4f;
			GUI.Label(new Rect(rect.xMax - valueWidth, rect.y, valueWidth, titleHeight), valueText, valueStyle);
			if (swatch.HasValue && Event.current.type == EventType.Repaint)
				Fill(new Rect(rect.xMax - valueWidth - 15f, rect.y + 5f, 11f, 11f), swatch.Value);
			Rect left = new Rect(rect.x, rect.y + titleHeight, 25f, 23f);
			Rect right = new Rect(rect.xMax - 25f, rect.y + titleHeight, 25f, 23f);
			if (GUI.Button(left, "‹")) index = Mathf.Max(0, index - 1);
			if (GUI.Button(right, "›")) index = Mathf.Min(options.Length - 1, index + 1);
			// The track runs from 5 px past the left button to 30 px before the right edge, so a
			// 300-wide rect gives a 240-wide track.
			Rect track = new Rect(left.xMax + 5f, rect.y + titleHeight + 1f, Mathf.Max(1f, rect.width - 60f), 20f);
			// The control id is requested on every event so that it matches across the layout,
			// input and repaint passes.
			int control = GUIUtility.GetControlID(FocusType.Keyboard, rect);
			Event e = Event.current;
			switch (e.GetTypeForControl(control))
			{
				case EventType.MouseDown:
					// Clicks on the arrow buttons are excluded so they do not also jump; a click
					// anywhere else in the row takes both mouse and keyboard focus.
					if (GUI.enabled && e.button == 0 && rect.Contains(e.mousePosition) &&
						!left.Contains(e.mousePosition) && !right.Contains(e.mousePosition))
					{
						GUIUtility.keyboardControl = GUIUtility.hotControl = control;
						index = Tick(e.mousePosition.x, track, options.Length);
						e.Use();
					}
					break;
				case EventType.MouseDrag:
					// Dragging updates the index only while this control holds hotControl.
					if (GUIUtility.hotControl == control)
					{
						index = Tick(e.mousePosition.x, track, options.Length);
						e.Use();
					}
					break;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == control) { GUIUtility.hotControl = 0; e.Use(); }
					break;
				case EventType.KeyDown:
					// Arrow keys act only after a click has given the slider keyboard focus, and
					// they step one option, clamped at the ends.
					if (GUI.enabled && GUIUtility.keyboardControl == control &&
						(e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow))
					{
						index = Mathf.Clamp(index + (e.keyCode == KeyCode.LeftArrow ? -1 : 1), 0, options.Length - 1);
						e.Use();
					}
					break;
				case EventType.Repaint:
					// A four-point slider has four visited states: 0→33→66→100.
					float tickY = track.center.y;
					Fill(new Rect(track.x, tickY - 1f, track.width, 2f), Rail);
					for (int tick = 0; tick < options.Length; tick++)
					{
						// Max(1, …) avoids dividing by zero when there is a single option, which
						// draws one tick at the start of the track.
						float x = track.x + track.width * tick /
						    Mathf.Max(1, options.Length - 1);
						bool selectedTick = tick == index;
						Fill(new Rect(x - (selectedTick ? 4 : 1), tickY - (selectedTick ? 6 : 3),
							selectedTick ? 8 : 2, selectedTick ? 12 : 6), selectedTick ? Gold : Rail);
					}
					break;
			}
			return options[index];
		}

		static int Tick(float x, Rect track, int count)
		{
			// Mouse x maps to the nearest tick: with 4 options on a 240-wide track, x 150 past the
			// start gives 0.625·3 = 1.875, which rounds to index 2.
			float portion = Mathf.Clamp01((x - track.x) / track.width);
			return Mathf.RoundToInt(portion * (count - 1));
		}

		static void Fill(Rect rect, Color color)
		{
			// The tint is restored so that later GUI drawing is not recoloured.
			Color old = GUI.color;
			GUI.color = color;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = old;
		}
	}
}
