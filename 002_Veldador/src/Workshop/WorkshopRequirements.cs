/*
 * Compares a cost object against owned amounts and shows the result as text lines, a shortage
 * label or fixed-size rows. Read does the core work: CanAfford, Missing and the drawing methods
 * all derive from its Requirement array. An optional count function replaces the state lookup for
 * every key.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    public static class WorkshopRequirements
    {
        public static readonly Color MissingColor = new Color(0.94f, 0.65f, 0.63f);
        public readonly struct Requirement
        {
            public readonly string Key; public readonly int Owned, Required;
            /// <summary>
            /// Never negative: a surplus counts as zero missing.
            /// </summary>
            public int Missing => Math.Max(0, Required - Owned);
            public Requirement(string key, int owned, int required) { Key = key; Owned = owned; Required = required; }
            public string Shortage => "Need " + Missing + " more " + WorkshopResources.Name(Key).ToLowerInvariant();
        }
        /// <summary>
        /// Skips cost entries of zero or less, and a null cost yields an empty array. Owned counts
        /// below zero are clamped to 0.
        /// </summary>
        public static Requirement[] Read(JObject state, JObject cost, Func<string, int> count = null) =>
            (cost?.Properties() ?? Enumerable.Empty<JProperty>()).Where(p => (int)p.Value > 0)
                .Select(p => new Requirement(p.Name, Math.Max(0, count?.Invoke(p.Name) ?? WorkshopResources.Owned(state, p.Name)), (int)p.Value)).ToArray();
        public static bool CanAfford(JObject state, JObject cost, Func<string, int> count = null) =>
            Read(state, cost, count).All(r => r.Missing == 0);
        public static string Missing(JObject state, JObject cost, Func<string, int> count = null) =>
            string.Join("\n", Read(state, cost, count).Where(r => r.Missing > 0).Select(r => r.Shortage));
        public static void Draw(JObject state, JObject cost, Func<string, int> count = null)
        {
            // The content colour is saved and restored so the tint does not leak into later GUI
            // calls.
            var saved = GUI.contentColor;
            foreach (var r in Read(state, cost, count))
            {
                GUI.contentColor = r.Missing > 0 ? MissingColor : Veldador.UI.DialogTheme.Text;
                GUILayout.Label(WorkshopResources.Name(r.Key) + ": " + r.Owned + " / " + r.Required
                    + (r.Missing > 0 ? " — " + r.Shortage : " · Enough"), Veldador.UI.DialogTheme.Body);
            }
            GUI.contentColor = saved;
        }
        public static void ShortageLabel(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var saved = GUI.contentColor; GUI.contentColor = MissingColor;
            GUILayout.Label(text, Veldador.UI.DialogTheme.Body); GUI.contentColor = saved;
        }
        public static void DrawRows(Rect rect, JObject state, JObject cost)
        {
            int i = 0;
            foreach (var r in Read(state, cost))
            {
                // Each requirement takes a 42-pixel row: 20 pixels for the count line and 22 for
                // the status line. The third row, for example, starts at rect.y + 84.
                var row = new Rect(rect.x, rect.y + i++ * 42, rect.width, 42);
                MooncraftTheme.Text(new Rect(row.x, row.y, row.width, 20f), WorkshopResources.Name(r.Key) + ": " + r.Owned + " / " + r.Required, 13);
                MooncraftTheme.Text(new Rect(row.x, row.y + 20f, row.width, 22f), r.Missing > 0 ? r.Shortage : "Enough", 12,
                    r.Missing > 0 ? MissingColor : Veldador.UI.DialogTheme.Text);
            }
        }
    }
}
