/*
 * Draws one objective as a title button, the sentence from QuestInstructionSentence.Read, spacing
 * and the step's item cards. It returns whether the title was clicked so the caller can toggle
 * story details.
 */
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    internal static class QuestDetailBody
    {
        internal static bool Objective(JObject chain, JObject step, HudSnapshot model, float width,
            string location = null)
        {
            bool clicked = GUILayout.Button(new GUIContent((string)step["title"] ?? "Quest objective",
                "Show story details"), QuestPanelStyle.Objective);
            GUILayout.Label(QuestInstructionSentence.Read(step, model, location),
                QuestPanelStyle.Sentence);
            GUILayout.Space(14f);
            QuestObjectiveItems.Draw(model, chain, step, width);
            return clicked;
        }
    }
}
