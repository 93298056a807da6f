/*
 * Shows progress for each material need of a quest step. QuestMaterialCards.Draw lays out cards
 * directly through GUILayout. QuestMaterialProgress splits the same work into Read, which builds
 * the rows and the ready flag once, then Height to reserve space, then Draw to paint into a rect.
 * Height and Draw must agree on the per-row spacing.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Lays out one item card per quest need; coins are counted from player state.
    internal static class QuestMaterialCards
    {
        public static void Draw(HudSnapshot materials, JObject step, JObject needs, float width, bool compact = false)
        {
            foreach (var pair in needs.Properties())
            {
                // Each need value is read as an int; zero or negative needs are skipped.
                int n = (int)pair.Value;
                if (n <= 0) continue;
                bool coin = pair.Name == "coins" || pair.Name == "coin";
                // Missing player state or a missing coins field counts as 0 coins.
                int current = coin ? (int?)materials.State?["coins"] ?? 0 : materials.QuestCount(step, pair.Name);
                QuestItemCard.Layout(width, coin ? "coin" : pair.Name, coin ? "Coins" : materials.MaterialName(pair.Name), current + " / " + n + " collected", current >= n);
            }
        }
    }

    // Per-need rows for the tracked step, plus whether it is ready to turn in.
    public sealed class QuestMaterialProgress
    {
        public sealed class Row { public string Id, Text, Name, Count; public bool Complete; }
        public readonly System.Collections.Generic.List<Row> Rows = new System.Collections.Generic.List<Row>();
        public bool ReadyToTurnIn { get; private set; }

        public static QuestMaterialProgress Read(HudSnapshot model)
        {
            var progress = new QuestMaterialProgress();
            // With no tracked step, Rows stays empty and ReadyToTurnIn stays false.
            var step = model.TrackedStep;
            // Starts true and is ANDed per need; the Rows.Count check below stops a step with no
            // needs from counting as ready.
            var complete = true;
            if (step?["needs"] is JObject needs) foreach (var pair in needs.Properties())
            {
                int required = (int)pair.Value;
                if (required <= 0) continue;
                // Coins live in the player's state rather than in an inventory item.
                bool coins = pair.Name == "coins" || pair.Name == "coin";
                int value = coins ? (int?)model.State?["coins"] ?? 0 : model.QuestCount(step, pair.Name);
                var name = coins ? "Coins" : model.MaterialName(pair.Name);
                complete &= value >= required;
                // Text clamps the shown value while Count keeps the real one, e.g. 7 of 5 gives
                // "Iron: 5/5" and "7 / 5 collected".
                progress.Rows.Add(new Row { Id = coins ? "coin" : pair.Name, Text = name + ": " + Mathf.Min(value, required) + "/" + required, Name = name, Count = value + " / " + required + " collected", Complete = value >= required });
            }
            // The ready check also needs the tracked chain to be active and the step type to be
            // collect or deliver.
            var type = (string)step?["type"];
            // Ready only when every need is met and the step reports an empty objective blocker.
            progress.ReadyToTurnIn = progress.Rows.Count > 0 && complete && QuestTrackingSelection.Active(model.TrackedChain) && (type == "collect" || type == "deliver") && step?["objectiveBlocker"]?.Type == JTokenType.String && string.IsNullOrEmpty((string)step["objectiveBlocker"]);
            return progress;
        }

        public float Height(float width, GUIStyle style)
        {
            float height = 0;
            // 88 per row is the 84-pixel card plus the 4-pixel gap used in Draw.
            foreach (var _ in Rows) height += 88f;
            // Adds room for the gold label plus 4 pixels when it will be drawn.
            if (ReadyToTurnIn) height += style.CalcHeight(new GUIContent("Ready to turn in"), width) + 4f;
            return height;
        }

        public void Draw(Rect bounds, GUIStyle style)
        {
            var y = bounds.y;
            foreach (var row in Rows)
            {
                var h = 84f;
                QuestItemCard.Draw(new Rect(bounds.x, y, bounds.width, h), row.Id, row.Name, row.Count, row.Complete);
                y += h + 4f;
            }
            if (!ReadyToTurnIn) return;
            // The style is shared with the caller, so its colour is put back after the gold label.
            var old = style.normal.textColor;
            style.normal.textColor = Veldador.UI.DialogTheme.Gold;
            // The label takes whatever height remains below the last card.
            GUI.Label(new Rect(bounds.x, y, bounds.width, bounds.yMax - y), "Ready to turn in", style);
            style.normal.textColor = old;
        }
    }
}
