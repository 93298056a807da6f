/*
 * Draws one full-width tab button and reports whether it was clicked. The active tab uses gold
 * text and gets a thin gold underline.
 */
using System;
using Veldador.Workshop;
using UnityEngine;

namespace Veldador.Game {
  static class InventoryTabButtons {
    static GUIStyle normal; static GUIStyle selected;
    internal static bool Draw(string label, bool active) {
      // Both styles are built once on first use and then cached. The selected style falls back to
      // the normal background when the base style has no hover background.
      if (normal == null) normal = new GUIStyle(EntryScreenStyle.Action) {
        fixedWidth =0, fixedHeight =0, stretchWidth =true, fontSize =14,
        padding = new RectOffset(22,22,8,8), margin = new RectOffset(8,8,6,6) };
      if (selected == null) { selected = new GUIStyle(normal); selected.normal.textColor = Veldador.UI.DialogTheme.Gold; selected.normal.background = normal.hover.background ?? normal.normal.background; }
      var clicked = GUILayout.Button(label, active ? selected : normal, GUILayout.Height(44), GUILayout.ExpandWidth(true));
      if (active && Event.current.type == EventType.Repaint) {
        var r = GUILayoutUtility.GetLastRect();
        var old = GUI.color; GUI.color = Veldador.UI.DialogTheme.Gold;
        GUI.DrawTexture(new Rect(r.x+22, r.yMax-7, r.width-44, 2), Texture2D.whiteTexture);
        GUI.color = old;
      }
      return clicked;
    }
  }
}
