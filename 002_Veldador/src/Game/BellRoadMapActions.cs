/*
 * Lays out and draws the home-parish and travel buttons for a header, with the crest space between
 * them. Layout chooses side-by-side or below-header placement and returns the extra height needed.
 * Draw enables each button only when the road stop allows that action.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Veldador.Game {
	static class BellRoadMapActions {
		// Lazily built copies, so the shared entry screen style is never changed.
		static GUIStyle button;
		static GUIStyle homeButton;
		// Narrow headers place both buttons side by side below the header.
		internal static float Layout(Rect header, out Rect home, out Rect travel, out Rect crest) {
			bool vertical = header.width < 500;
			// Narrow example: a 400-wide header gives 288-wide buttons. The pair spans 288 * 2 + 8
			// = 584, which is 92 past each header edge. Wide example: an 800-wide header gives
			// min(210, 340) = 210.
			float width = vertical ? (header.width + 184 - 8) / 2 : Mathf.Min(210, (header.width - 120) / 2);
			float y = vertical ? header.yMax + 4 : header.y;
			float x = vertical ? header.x - 92 : header.x;
			home = new Rect(x, y, width, 52);
			travel = new Rect(vertical ? home.xMax + 8 : header.xMax - width, y, width, 52);
			// When the buttons sit beside each other, the crest fills the gap between them with
			// 8-unit margins. When they sit below, the crest keeps the whole header.
			crest = vertical ? header : Rect.MinMaxRect(home.xMax + 8, header.y, travel.xMin - 8, header.yMax);
			// The caller reserves this height below a narrow header, and none for a wide one.
			return vertical ? 60 : 0;
		}

		/// <summary>
		/// The same two GUIContent objects are reused, and their text is rewritten on each Draw.
		/// </summary>
		static readonly GUIContent Home = new GUIContent(), Travel = new GUIContent();
		internal static void Draw(Rect home, Rect travel, BellRoadStop road) {
			// Copies of the shared action style; the home button leaves room for its icon.
			if (button == null) button = new GUIStyle(EntryScreenStyle.Action) {
				fontSize = 14, fixedWidth = 0, fixedHeight = 0,
				wordWrap = true, imagePosition = ImagePosition.ImageLeft,
				padding = new RectOffset(18, 18, 8, 8)
			};
			// The 46 left padding clears the 28-wide icon drawn at x + 17.
			if (homeButton == null) homeButton = new GUIStyle(button) { padding = new RectOffset(46, 16, 8, 8) };
			Home.text = road.PrimaryParish ? "Home parish set" : "Set home parish";
			Home.tooltip = road.PrimaryParish ? road.stopName + " is your primary parish." : "Set " + road.stopName + " as your primary parish for the Parish Crystal.";
			Travel.text = "Travel";
			Travel.tooltip = road.Selected ? "Travel to " + road.Selected.stopName : "Select a discovered bell on the map first.";
			// The finally block restores the caller's GUI.enabled even if a button call throws.
			bool enabled = GUI.enabled;
			try {
				GUI.enabled = enabled && road.CanBindParish;
				if (QuestControllerActions.Button(home, Home, homeButton, null)) road.BindParish();
				// The icon is drawn after its button so it appears on top.
				HudArt.Icon(new Rect(home.x + 17, home.center.y - 14, 28, 28), "parish-crystal");
				GUI.enabled = enabled && road.CanTravel;
				if (QuestControllerActions.Button(travel, Travel, button, null)) road.Travel();
			} finally { GUI.enabled = enabled; }
		}
	}
}
