/*
 * Draws the immediate-mode GUI buttons for picking a vegetable: a full-width gold selector header
 * and smaller per-crop tiles. Prepare builds the styles lazily on first use and keeps them in
 * static fields, so each drawing method calls it first. Both button methods draw a clickable
 * background through QuestControllerActions.Button, overlay an icon and labels at fixed offsets,
 * and return whether the button was tapped this frame.
 */
using UI = Veldador.UI;
using UnityEngine;

namespace Veldador.Game
{
    internal static class VegetableChoiceButtons
    {
        static GUIStyle gold, heading, summary, name, detail;
        static void Prepare()
        {
            // gold doubles as the initialised flag; all five styles are assigned together below,
            // so checking one is enough.
            if (gold != null) return;
            gold = new GUIStyle(UI.DialogTheme.Primary);
            // Normal and active share the gold fill, while hover and focused use a lighter fill
            // with a gold edge.
            Texture2D normal = UI.DialogTextures.Rounded(UI.DialogTheme.Gold, UI.DialogTheme.Gold, 7);
            Texture2D hover = UI.DialogTextures.Rounded(new Color(.91f, .80f, .56f), UI.DialogTheme.Gold, 7);
            gold.normal.background = normal; gold.hover.background = hover; gold.active.background = normal; gold.focused.background = hover;
            heading = new GUIStyle(UI.DialogTheme.Heading) { fontSize = 22, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), wordWrap = false };
            DarkText(heading);
            summary = new GUIStyle(UI.DialogTheme.Small) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset() }; DarkText(summary);
            name = new GUIStyle(UI.DialogTheme.Body) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), wordWrap = false };
            detail = new GUIStyle(UI.DialogTheme.Small) { fontSize = 11, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), wordWrap = false };
        }
        static void DarkText(GUIStyle style)
        {
            // Sets the Base colour on all eight states, including the on-states, so the text keeps
            // one colour through hover, press and toggle.
            foreach (GUIStyleState state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
                state.textColor = UI.DialogTheme.Base;
        }
        internal static bool Selector(string id, string label, int count, bool expanded)
        {
            Prepare();
            // Reserves a 60-pixel row across the layout width; the 40-pixel icon and both labels
            // are placed inside it by offsets.
            Rect r = GUILayoutUtility.GetRect(1, 60, GUILayout.ExpandWidth(true));
            bool tap = QuestControllerActions.Button(r, GUIContent.none, gold, "vegetable-selector");
            Icon(id, new Rect(r.x + 10, r.y + 10, 40, 40));
            GUI.Label(new Rect(r.x + 60, r.y + 6, r.width - 68, 28), "Choose vegetable " + (expanded ? "▴" : "▾"), heading);
            // With no id only the label is shown; otherwise the count is appended, e.g. "Carrots ·
            // 3 available".
            GUI.Label(new Rect(r.x + 60, r.y + 35, r.width - 68, 20), id == null ? label : label + " · " + count + " available", summary);
            return tap;
        }
        internal static bool Choice(Rect r, string id, string label, int count, float healing, bool selected)
        {
            Prepare();
            bool tap = QuestControllerActions.Button(r, GUIContent.none, selected ? UI.DialogTheme.SelectedTile : UI.DialogTheme.Tile, id);
            Icon(id, new Rect(r.x + 7, r.y + 10, 34, 34));
            GUI.Label(new Rect(r.x + 48, r.y + 8, r.width - 54, 20), label, name);
            // healing is a fraction, so 0.25 is shown as "25% health".
            GUI.Label(new Rect(r.x + 48, r.y + 30, r.width - 54, 18), count + " usable · " + (healing * 100).ToString("0") + "% health", detail);
            return tap;
        }
        static void Icon(string id, Rect r)
        {
            // A null id, meaning nothing selected, draws no icon; a missing texture is skipped as
            // well.
            if (id == null) return;
            Texture2D art = HudInventoryExtras.Icon(id);
            if (art != null) GUI.DrawTexture(r, art, ScaleMode.ScaleToFit);
        }
    }
}
