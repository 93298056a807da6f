using Veldador.Prototype;
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game {
    // The fixed sidebar beside the town map. A wide map without a legend is a
    // painting; with one it becomes a reference. On a Bell Road it also shows
    // the destination status and, on a controller, the known stops to choose.
    // Zoom, find and fit controls are pinned at its foot.
    internal sealed class TownMapSidebar {
        internal enum Action { None, Find, Fit }
        private Vector2 navScroll;
        private GUIStyle actionStyle;

        internal void Reset() { navScroll = Vector2.zero; }

        /// <summary>
        /// Returns the button pressed this frame, or None; zoom buttons act directly on range.
        /// Minus widens the view by 1.25×, plus narrows it but never below 12.
        /// </summary>
        internal Action Draw(Rect nav, BellRoadStop road, ref float range) {
            GUI.Box(nav, GUIContent.none, DialogTheme.Card);
            // A compact, single-line variant of the theme's action button.
            if (actionStyle == null) {
                actionStyle = new GUIStyle(EntryScreenStyle.Action) {
                    fontSize = 13, fixedWidth = 0, fixedHeight = 0, wordWrap = false,
                    margin = new RectOffset(),
                    padding = new RectOffset(16, 16, 6, 6)
                };
            }
            Action action = Action.None;
            Rect body = new Rect(nav.x + 12, nav.y + 12, nav.width - 24, nav.height - 24);
            // The viewport controls are pinned at the bottom; the rest
            // scroll. Explicit rects keep their fixed position while the
            // column above takes every other inch.
            Rect pinned = new Rect(body.x, body.yMax - 164, body.width, 164);
            // Leaves a 6-pixel gap between the scrolling column and the pinned controls, which
            // take the bottom 164 pixels of the padded body.
            body.yMax = pinned.y - 6;
            GUILayout.BeginArea(body);
            // Captured before the scroll view so RevealCurrent can scroll to whichever controller
            // button was added after this position.
            int controls = QuestControllerActions.Position;
            navScroll = GUILayout.BeginScrollView(navScroll, false, false);
            GUILayout.Label(road ? road.stopName : WorldPlaceNames.Town, DialogTheme.Eyebrow);
            GUILayout.Label(road ? "Bell Roads" : "Town map", DialogTheme.Heading);
            GUILayout.Space(14);
            GUILayout.Label("MAP KEY", DialogTheme.Eyebrow);
            float half;
            if (road) {
                BellKey("You are here", TownMapPanel.Here);
                BellKey("Discovered", DialogTheme.Gold);
                BellKey("Unvisited", TownMapPanel.Unvisited);
                GUILayout.Space(14);
                GUILayout.Label("DESTINATION", DialogTheme.Eyebrow);
                GUILayout.Label(road.Status, DialogTheme.Body);
                if (ControllerInput.UsingController) {
                    GUILayout.Label("D-pad: select · A: choose · B: close", DialogTheme.Small);
                    for (int i = 0; i < road.StopCount; i++) {
                        BellRoadStop stop = road.StopAt(i);
                        // Skips missing stops, the current stop and stops the player has not
                        // discovered yet.
                        if (!stop || stop == road || !road.Known(stop)) continue;
                        bool enabled = GUI.enabled;
                        // Stops can't be chosen while a choice is pending; the previous enabled
                        // state is restored after each button so later controls are unaffected.
                        GUI.enabled &= !road.Pending;
                        if (QuestControllerActions.LayoutButton(stop.stopName,
                            road.Selected == stop ? DialogTheme.Primary : GUI.skin.button)) {
                            road.Select(stop);
                        }
                        GUI.enabled = enabled;
                    }
                }
            } else {
                GUILayout.Label("Arrow   You\nDots   Other players\n!   Available quest\n◇   Tracked step\n?   Ready to turn in", DialogTheme.Body);
                GUILayout.Space(14);
                GUILayout.Label("Click a building name to walk there.", DialogTheme.Body);
            }
            GUILayout.EndScrollView();
            // Must run after EndScrollView and before EndArea, while navScroll still belongs to
            // this column.
            QuestControllerActions.RevealCurrent(ref navScroll, body.size, controls);
            GUILayout.EndArea();
            GUI.Label(new Rect(pinned.x, pinned.y, pinned.width, 36),
                "Drag to pan · Scroll to zoom", DialogTheme.Small);
            // Two buttons share the width with a 4-pixel gap, e.g. a 200-pixel column gives two
            // 98-pixel buttons.
            half = (pinned.width - 4) / 2f;
            if (GUI.Button(new Rect(pinned.x, pinned.y + 40, half, 32), "−")) range *= 1.25f;
            if (GUI.Button(new Rect(pinned.x + half + 4, pinned.y + 40, half, 32), "+")) range = Mathf.Max(12, range / 1.25f);
            if (GUI.Button(new Rect(pinned.x, pinned.yMax - 76, pinned.width, 36), "Find me", actionStyle)) action = Action.Find;
            if (GUI.Button(new Rect(pinned.x, pinned.yMax - 36, pinned.width, 36), "Fit map", actionStyle)) action = Action.Fit;
            return action;
        }

        // A bell glyph in its own color beside its plain-language meaning.
        private static void BellKey(string text, Color color) {
            GUILayout.BeginHorizontal();
            Rect icon = GUILayoutUtility.GetRect(18, 24, GUILayout.Width(18));
            Color old = GUI.color; GUI.color = color;
            HudArt.Icon(icon, "bell-road-pin");
            GUI.color = old;
            GUILayout.Space(6);
            GUILayout.Label(text, DialogTheme.Body);
            GUILayout.EndHorizontal();
        }
    }
}
