/*
 * Draws the detail pane for one quest chain in IMGUI layout order: the header, then each step's
 * objective and instruction line, then the acceptance supplies and per-step rewards, then a
 * collapsible story section. Clicking an objective title or the Story details button flips
 * showStory. That flag persists across frames and resets to open whenever a different chain is
 * drawn.
 */
using System.Collections.Generic;
using Veldador.UI;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    /// <summary>
    /// The quest detail pane: objectives are always shown, whether or not Story details are open.
    /// Story copy is a separate collapsible layer.
    /// </summary>
    internal sealed class QuestDetailsPresentation
    {
        private string selected;
        private bool showStory = true;

        internal void Draw(JObject chain, IEnumerable<JToken> steps, float width, GameFlow flow,
            HudSnapshot model, string status)
        {
            string key = JournalEntries.Key(chain);
            // Comparing chain keys keeps the toggle stable across repeated frames for the same
            // chain, and reopens the story for a new one.
            if (selected != key) { selected = key; showStory = true; }
            QuestPanelStyle.Header(chain, status);

            foreach (JObject step in steps)
            {
                // When the step has a named hunt target, its label replaces the step's own
                // location in the sentence.
                if (QuestDetailBody.Objective(chain, step, model, width, (string)NamedHuntObjective.Target(chain, step,
                    flow)?["label"]))
                    showStory = !showStory;
                string instruction = NamedHuntObjective.Instructions(chain, step, flow);
                if (!string.IsNullOrEmpty(instruction))
                    UnityEngine.GUILayout.Label(instruction, QuestPanelStyle.Muted);
            }
            QuestSupplyPresentation.Acceptance(chain, width, EquipmentLabels.Female(model.State));
            foreach (JToken step in steps)
                QuestSupplyPresentation.Rewards((JObject)step, width,
                    EquipmentLabels.Female(model.State));

            if (UnityEngine.GUILayout.Button(showStory ? "▾ Story details" : "▸ Story details",
                QuestPanelStyle.Muted)) showStory = !showStory;
            if (!showStory) return;
            UnityEngine.GUILayout.Label((string)chain["description"] ?? "", DialogTheme.Body);
            foreach (JObject step in steps)
            {
                UnityEngine.GUILayout.Label((string)step["text"] ?? "", DialogTheme.Body);
                string blocker = (string)step["blocker"];
                // Blocker text is never shown here for wildlife-hunt steps.
                if (!string.IsNullOrEmpty(blocker) && (string)step["type"] != "wildlife-hunt")
                    UnityEngine.GUILayout.Label(blocker, QuestPanelStyle.Muted);
            }
        }
    }
}
