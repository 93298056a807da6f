using System.Collections.Generic;
using UnityEngine;

// A quest name has one title line. If its length ever approaches the popup body, clip it to the existing row and keep the
// complete name available instead of disputing GUI.Label's paint-time wrap gate.
namespace Veldador.Game
{
    static class QuestSingleLineTitle
    {
        static readonly Dictionary<(string Title, int Width), GUIContent> Labels = new();

        internal static void Draw(string title, GUIStyle style)
        {
            var row = GUILayoutUtility.GetRect(0f, 31f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Layout) return;
            title ??= "Quest";
            // The cache key includes the floored row width, so resizing builds a new clipped
            // string. The cache is emptied once it holds 64 entries.
            var key = (title, Mathf.FloorToInt(row.width));
            if (!Labels.TryGetValue(key, out var label))
            {
                string visible = title;
                if (style.CalcSize(new GUIContent(visible)).x > row.width)
                {
                    // A binary search finds the longest prefix whose text plus an ellipsis still
                    // fits. It takes the upper midpoint so low always moves forward and the loop
                    // ends; a title too long for any prefix comes down to a bare "…".
                    int low = 0, high = title.Length;
                    while (low < high)
                    {
                        int candidateLength = (low + high + 1) / 2;
                        string candidate = title[..candidateLength] + "…";
                        if (style.CalcSize(new GUIContent(candidate)).x <= row.width) low = candidateLength;
                        else high = candidateLength - 1;
                    }
                    visible = title[..low].TrimEnd() + "…";
                }
                if (Labels.Count >= 64) Labels.Clear();
                Labels[key] = label = new GUIContent(visible, title);
            }
            Veldador.UI.PopupHeader.Title(row, label.text);
        }
    }
}
