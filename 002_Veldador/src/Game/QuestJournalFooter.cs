/*
 * Draws the quest journal footer and the abandon confirmation with Unity IMGUI and returns plain
 * integers for the caller to act on. Normal returns 0 when nothing was pressed, 1 for Abandon, 2
 * for Track or Highlight and 3 for Untrack. When more than one button reports true in the same
 * call, the later one overwrites the result. Confirmation returns its own codes, and the caller is
 * expected to switch to it after Normal returns 1.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.UI;

namespace Veldador.Game
{
    internal static class QuestJournalFooter
    {
        internal static int Normal(bool tracked, bool highlighted, bool full, int count)
        {
            var bar = GUILayoutUtility.GetRect(0f, 34f, GUILayout.ExpandWidth(true));
            // Side cells are a third of the bar, capped at 96, e.g. a 240-wide bar gives 80-wide
            // cells and a 400-wide bar gives 96-wide cells with a 208-wide centre.
            var cell = Mathf.Min(96f, bar.width / 3f);
            var abandon = new Rect(bar.x, bar.y, cell, bar.height);
            var center = new Rect(bar.x + cell, bar.y, bar.width - cell * 2f, bar.height);
            var remove = new Rect(bar.xMax - cell, bar.y, cell, bar.height);
            var action = QuestControllerActions.Button(abandon, new GUIContent("Abandon…"), QuestPanelStyle.Quiet) ? 1 : 0;
            // The enabled state is saved so that disabling the centre button for a full tracker
            // does not leak into the Untrack button.
            var wasEnabled = GUI.enabled;
            if (tracked && highlighted)
                GUI.Label(center, "◆ Highlighted", QuestPanelStyle.Highlighted);
            else
            {
                // While full, the button is disabled in both cases, whether it reads Track or
                // Highlight; the tooltip tells the player how to free a slot.
                GUI.enabled = wasEnabled && !full;
                var label = tracked ? "Highlight" : "Track (" + count + "/5)";
                if (QuestControllerActions.Button(center, new GUIContent(label, full ? "Untrack a quest to make room." : "Show objective markers"), QuestPanelStyle.Button)) action = 2;
                GUI.enabled = wasEnabled;
            }
            // Untrack is only shown for a tracked quest, and it overrides an earlier result in the
            // same call.
            if (tracked && QuestControllerActions.Button(remove, new GUIContent("Untrack"), QuestPanelStyle.Button)) action = 3;
            return action;
        }

        // 0 waits, 1 keeps the quest, 2 abandons it.
        internal static int Confirmation()
        {
            var result = 0;
            GUILayout.BeginVertical(DialogTheme.Card);
            GUILayout.Label("Abandon this quest?", QuestPanelStyle.Title);
            GUILayout.Label("Progress resets. Spent materials aren’t refunded.", QuestPanelStyle.Muted);
            GUILayout.Label("Rewards already earned stay claimed.", QuestPanelStyle.Muted);
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            if (QuestControllerActions.LayoutButton("Keep quest", QuestPanelStyle.Keep)) result = 1;
            GUILayout.FlexibleSpace();
            if (QuestControllerActions.LayoutButton("Abandon quest", QuestPanelStyle.Danger)) result = 2;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Escape and Return both count as keeping the quest, and the key event is consumed so
            // other handlers do not also react to it.
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Escape || Event.current.keyCode == KeyCode.Return))
            { result = 1; Event.current.Use(); }
            return result;
        }
    }
}
