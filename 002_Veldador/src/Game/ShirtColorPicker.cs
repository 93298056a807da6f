/*
 * A collapsible HSV color picker drawn with immediate-mode GUI and returned as a color string.
 * Each Draw call renders a header with the current swatch; once expanded, it adds a hue strip, a
 * saturation/value field, preset swatches and a reset to "Original". Dragging changes the h, s and
 * v fields, and only the mouse release writes a new "#RRGGBB" value. The two gradient textures are
 * static, built once by Prepare and shared by all instances.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// Compact color wheel + current/clear swatches. It deliberately captures mouse input so
    /// dragging within the picker cannot resize the dialog through Unity's panel resizer.
    internal sealed class ShirtColorPicker
    {
        private static Texture2D wheel;
        private static Texture2D shade;
        private bool expanded;
        private string[] customChoices;
        private string[] presetChoices;
        private int capture;
        private string last;
        private float h;
        private float s;
        private float v;
        /// <summary>
        /// Returns the possibly changed color name, so the caller must store the result and pass it
        /// back as current on the next frame.
        /// </summary>
        public string Draw(string title, string current, string[] choices, bool presetSlider = false)
        {
            if (presetSlider)
            {
                bool custom = System.Array.IndexOf(choices, current) < 0;
                // A current value that is not a preset is appended to a cached copy of choices so
                // the slider can still show it. The copy is rebuilt only when current or the
                // choices array reference changes.
                if (custom && (customChoices == null
                    || customChoices[customChoices.Length - 1] != current || presetChoices != choices))
                {
                    presetChoices = choices;
                    customChoices = new string[choices.Length + 1];
                    choices.CopyTo(customChoices, 0);
                    customChoices[choices.Length] = current;
                }
                current = CreationSlider.Draw(title, current, custom ? customChoices : choices, null,
                    current == "Original" ? new Color?() : OutfitPalette.Swatch(current), null);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(presetSlider ? "Custom color" : title, UI.DialogTheme.Eyebrow);
            Color old = GUI.color; if (current != "Original") GUI.color = OutfitPalette.Swatch(current);
            GUILayout.Box(Texture2D.whiteTexture, GUILayout.Width(20), GUILayout.Height(20)); GUI.color = old;
            if (GUILayout.Button(expanded ? "Close colors" : current, GUILayout.MinWidth(92))) expanded = !expanded;
            GUILayout.EndHorizontal();
            if (!expanded) return current;
            // HSV is reloaded from current only when it differs from the last value seen, so a
            // drag in progress is not reset every frame. "Original" starts from white.
            if (last != current) { Color.RGBToHSV(current == "Original" ? Color.white : OutfitPalette.Swatch(current), out h, out s, out v); last = current; }
            Prepare();
            // The 82-pixel area holds an 18-pixel hue strip at the top and a 55-pixel
            // saturation/value field starting 25 pixels down.
            Rect area = GUILayoutUtility.GetRect(1, 82, GUILayout.ExpandWidth(true)), hue = new(area.x, area.y, area.width, 18), field = new(area.x, area.y + 25, area.width, 55);
            GUI.DrawTexture(hue, wheel); Paint(field, Color.HSVToRGB(h, 1, 1)); GUI.DrawTexture(field, shade);
            Paint(new Rect(hue.x + h * hue.width - 1, hue.y, 3, hue.height), Color.white);
            Rect cursor = new Rect(field.x + s * field.width - 3, field.y + (1 - v) * field.height - 3, 7, 7);
            Paint(cursor, Color.black); Paint(new Rect(cursor.x + 1, cursor.y + 1, 5, 5), Color.white);
            int id = GUIUtility.GetControlID(FocusType.Passive, area); Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && GUI.enabled)
                if (field.Contains(e.mousePosition) || hue.Contains(e.mousePosition)) { capture = hue.Contains(e.mousePosition) ? 1 : 2; GUIUtility.hotControl = id; }
            if (capture != 0 && GUIUtility.hotControl == id && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag || e.rawType == EventType.MouseUp))
            {
                if (capture == 1)
                {
                    h = Mathf.Clamp01((e.mousePosition.x - hue.x) / hue.width);
                    // Opaque presets keep the chosen hue but never jump to near-black.
                    if (presetSlider && (s < .2f || v < .2f)) { s = Mathf.Max(s, .7f); v = Mathf.Max(v, .65f); }
                    else if (s == 0 || v == 0) { s = 1; v = 1; }
                }
                else
                {
                    // Saturation runs left to right and value runs bottom to top. A click at the
                    // field's top-left gives s = 0 and v = 1, which is white.
                    s = Mathf.Clamp01((e.mousePosition.x - field.x) / field.width);
                    v = 1 - Mathf.Clamp01((e.mousePosition.y - field.y) / field.height);
                }
                // The hex string is written only on release, so current and the return value stay
                // unchanged during a drag. Setting last too keeps the rounded hex from reloading
                // HSV on the next frame.
                if (e.rawType == EventType.MouseUp)
                {
                    capture = GUIUtility.hotControl = 0;
                    last = current = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(h, s, v));
                }
                e.Use();
            }
            GUILayout.BeginHorizontal();
            foreach (string name in choices)
            {
                // "Original" has no swatch, so it is reached only through the button below.
                if (name == "Original") continue;
                Rect r = GUILayoutUtility.GetRect(12, 21, GUILayout.ExpandWidth(true));
                if (GUI.Button(r, new GUIContent("", name))) current = name;
                Paint(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), OutfitPalette.Swatch(name));
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Use original color")) current = "Original";
            return current;
        }
        private static void Paint(Rect r, Color color)
        {
            Color old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
        }
        private static void Prepare()
        {
            // The wheel texture doubles as the built-once flag, so later calls return at once.
            if (wheel) return;
            wheel = new Texture2D(128, 1, TextureFormat.RGBA32, false);
            shade = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            foreach (Texture2D t in new[] { wheel, shade }) { t.hideFlags = HideFlags.HideAndDontSave; t.wrapMode = TextureWrapMode.Clamp; }
            for (int i = 0; i < 128; i++) wheel.SetPixel(i, 0, Color.HSVToRGB(i / 127f, 1, 1));
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The shade overlay has alpha a = 1 - x·y and gray c = y(1 - x)/a. Drawn over the
                // pure hue it gives y(1 - x) + x·y·hue, which is exactly HSV with s = x and v = y.
                // Top-left comes out white, top-right the pure hue and the bottom row black.
                float xa = x / 63f, ya = y / 63f, a = 1 - xa * ya, c = a <= 0 ? 0 : ya * (1 - xa) / a;
                shade.SetPixel(x, y, new Color(c, c, c, a));
            }
            // Passing true releases the CPU-side pixel copies, because the pixels are never read
            // back.
            wheel.Apply(false, true); shade.Apply(false, true);
        }
    }
}
