/*
 * Draws a single row of five quest-category buttons and returns the key clicked this frame, or the
 * current key if nothing was clicked.
 */
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Draws compact row-only categories that preserve the list width.</summary>
    static class JournalCategoryTabs
    {
        /// <summary>
        /// Keys, Labels and ShortLabels are parallel arrays; index 0 is the unfiltered "all" entry.
        /// </summary>
        static readonly string[] Keys = { "all", "campaign", "regular", "repeatable", "special" };
        static readonly string[] Labels = { "All", "Campaign", "Regular", "Daily", "Special" };
        static readonly string[] ShortLabels = { "All", "C", "R", "D", "S" };
        static GUIStyle normal, selected;
        internal static string Draw(string current)
        {
            if (normal == null) { normal = new GUIStyle(Veldador.UI.DialogTheme.Tab)
                { fontSize=11, wordWrap=false, alignment=TextAnchor.MiddleCenter,
                  padding=new RectOffset(3,3,4,4), margin=new RectOffset(1,1,2,2) };
              selected=new GUIStyle(normal){fontStyle=FontStyle.Bold};
              selected.normal.background=Veldador.UI.DialogTheme.Primary.normal.background; }
            string value = current;
            using (new GUILayout.HorizontalScope())
                for (int i=0;i<Keys.Length;i++)
                {
                    GUIStyle style = current==Keys[i] ? selected : normal;
                    Color c = i==0 ? Veldador.UI.DialogTheme.Text : QuestMarkerStyle.Tint(new Newtonsoft.Json.Linq.JObject { ["markerType"]=Keys[i] });
                    // Every button shares these two styles, so each iteration resets their text
                    // colours before drawing. "all" uses the theme text colour, and the rest use
                    // the marker tint for their category.
                    style.normal.textColor = c; style.hover.textColor = c; style.active.textColor = c;
                    string tip = Keys[i] == "repeatable" ? "Daily / repeatable category" : Labels[i]+" quests";
                    // The active category is shown in brackets, as in "[C]", and the full name
                    // stays in the tooltip. "All" gets a wider button than the rest.
                    if (GUILayout.Button(new GUIContent(current==Keys[i] ? "["+ShortLabels[i]+"]" : ShortLabels[i], tip), style,
                            GUILayout.Height(24), GUILayout.Width(i==0?38:30)))
                        value = Keys[i];
                }
            return value;
        }
    }
}
