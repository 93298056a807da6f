/*
 * Reads owned resource amounts from a state object and draws a compact strip of icon and count for
 * each key in Order. Styles, icons and tooltips are built once, on the first draw. Count text is
 * reformatted only when an amount changes, using amounts as a cache.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    public static class WorkshopResources
    {
        public static readonly string[] Order = { "coins", "wood", "scrap", "fiber" };
        static readonly Texture2D[] icons = new Texture2D[4];
        /// <summary>
        /// Starts at -1, which Owned can never return (its minimum is 0), so the first draw always
        /// formats every count.
        /// </summary>
        static readonly int[] amounts = { -1, -1, -1, -1 };
        static readonly GUIContent[] values = new GUIContent[4];
        static HudSnapshot labels; static GUIStyle number;
        public static int Owned(JObject state, string key) =>
            Mathf.Max(0, ((int?)(key == "coins" || key == "moonshards" ? state?[key] : state?["inventory"]?[key])) ?? 0);
        public static string Name(string key) => key switch
        {
            "wood" => "Wood", "scrap" => "Scrap", "fiber" => "Fiber", "coins" => "Coins",
            "moonshards" => "Raw moonshards", _ => (labels ??= new HudSnapshot()).MaterialName(key),
        };
        static void Styles()
        {
            // The style doubles as the initialised flag for the icons and tooltip contents.
            if (number != null) return;
            number = new GUIStyle(Veldador.UI.DialogTheme.Body) { fontSize = 15, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(), fontStyle = FontStyle.Bold };
            number.normal.textColor = number.hover.textColor = number.active.textColor = Veldador.UI.DialogTheme.Gold;
            for (int i = 0; i < Order.Length; i++)
            {
                icons[i] = HudInventoryExtras.Icon(HudInventoryExtras.IconId(Order[i]));
                values[i] = new GUIContent("", Name(Order[i]));
            }
        }
        public static void Draw(JObject state) => Draw(GUILayoutUtility.GetRect(310f, 28f), state);
        public static void Draw(Rect rect, JObject state)
        {
            Styles();
            // Enabled is forced on so the strip keeps full colour inside disabled GUI sections,
            // then restored afterwards.
            bool wasEnabled = GUI.enabled; GUI.enabled = true;
            // Example: a 310-wide rect gives 77.5 per slot. Each count starts 27 pixels in, just
            // past the 24-pixel icon.
            float slot = rect.width / Order.Length;
            for (int i = 0; i < Order.Length; i++)
            {
                int amount = Owned(state, Order[i]);
                if (amounts[i] != amount) { amounts[i] = amount; values[i].text = amount.ToString("N0"); }
                float x = rect.x + i * slot;
                if (icons[i] != null) GUI.DrawTexture(new Rect(x, rect.y, 24f, 24f), icons[i], ScaleMode.ScaleToFit);
                GUI.Label(new Rect(x + 27f, rect.y, slot - 27f, 26f), values[i], number);
            }
            GUI.enabled = wasEnabled;
        }
    }
}
