/*
 * IMGUI helpers for HUD art. Textures from Resources and label styles built on DialogTheme are
 * cached in static dictionaries for the life of the process, and Button layers a frame, icon,
 * label, count and an invisible hit area.
 */
using System.Collections.Generic;
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game
{
    public static class HudArt
    {
        static readonly Dictionary<string, Texture2D> textures = new();
        static readonly Dictionary<string, GUIStyle> styles = new();
        static Font serif, sans;
        public static Texture2D Texture(string name)
        {
            // Aliases map two item names onto their texture names before the cache lookup.
            if (name == "moonshards") name = "moonshard-pearl";
            if (name == "food") name = "hearty-stew";
            // Failed loads are cached as null too, so a missing texture is not looked up again.
            if (!textures.TryGetValue(name, out var texture))
                textures[name] = texture = name == "parasol" ? Resources.Load<Texture2D>("CompanionCoats/parasolSlot") :
                    Resources.Load<Texture2D>("Hud/Browser/" + name) ?? Resources.Load<Texture2D>("Hud/Inventory/" + name);
            return texture;
        }
        public static void Icon(Rect rect, string name)
        {
            var texture = Texture(name);
            if (texture != null) GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit);
        }
        public static void Frame(Rect rect, string name)
        {
            var frame = Texture(name + "-frame");
            // Drawn 12 px beyond each edge: a 100×60 rect gets a 124×84 frame at x−12, y−12.
            if (frame != null) GUI.DrawTexture(new Rect(rect.x - 12, rect.y - 12, rect.width + 24, rect.height + 24), frame);
        }
        public static GUIStyle Label(int size, bool heading = false, bool bold = false,
            TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // Every parameter is in the key, e.g. "11:False:True:MiddleCenter".
            string key = size + ":" + heading + ":" + bold + ":" + anchor;
            if (styles.TryGetValue(key, out var style)) return style;
            // Fonts are created once; the creation sizes 29 and 14 give way to each style's
            // fontSize.
            if (serif == null) serif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman" }, 29);
            if (sans == null) sans = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 14);
            style = new GUIStyle(DialogTheme.Body)
            {
                font = heading ? serif : sans, fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, alignment = anchor, wordWrap = false
            };
            style.normal.textColor = DialogTheme.Text;
            styles[key] = style; return style;
        }
        public static void Text(Rect rect, string text, int size, bool heading = false, bool bold = false) =>
            GUI.Label(rect, text, Label(size, heading, bold));

        /// <summary>Draw a maroon, gold-framed action. The full hit-target
        /// remains the accessibility tooltip owner.</summary>
        public static bool Button(Rect rect, string icon, string label, string tooltip = null,
            bool enabled = true, bool round = false, int count = -1, bool iconOnly = false,
            bool interactive = true)
        {
            Frame(rect, round ? "round" : "action");
            var old = GUI.color;
            // Tint applies only while hovered and enabled, and is restored after the icon.
            if (rect.Contains(Event.current.mousePosition) && enabled) GUI.color = new Color(1f, .94f, .80f);
            // Icon box: round gives 36×32, rects taller than 65 px give 65×49, others 42×32.
            float size = round ? 32 : rect.height > 65 ? 49 : 32;
            float width = round ? 36 : rect.height > 65 ? 65 : 42;
            if (iconOnly) Icon(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10), icon);
            else Icon(new Rect(rect.center.x - width / 2, rect.y + (round ? 6 : 3), width, size), icon);
            GUI.color = old;
            if (!round && !iconOnly)
                Text(new Rect(rect.x + 2, rect.yMax - 19, rect.width - 4, 17), label, 11, bold: true);
            // Badge is drawn for any count of 0 or more; the default −1 hides it.
            if (count >= 0) Text(new Rect(rect.xMax - 20, rect.y + 1, 18, 14), count.ToString(), 10, bold: true);
            if (!interactive)
            {
                // The empty-text label keeps the tooltip over the whole rect without making it
                // clickable.
                GUI.Label(rect, new GUIContent("", tooltip ?? label), GUIStyle.none);
                return false;
            }
            // Called even when disabled so the tooltip and hit area stay; a disabled button still
            // returns false.
            bool ordinary = GUI.Button(rect, new GUIContent("", tooltip ?? label), GUIStyle.none);
            return enabled && ordinary;
        }
    }
}
