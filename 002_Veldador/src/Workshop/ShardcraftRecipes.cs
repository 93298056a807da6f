/*
 * Draws the recipe panel: one selectable card per base stone type with its family count, a text
 * line about the selected type's recipe, and a horizontal strip with a button for every pair the
 * draft computed. A pair button hands that pair to ShardcraftDraft.SelectPair, and the strip is
 * disabled while the draft is attuning. The card list is fixed at construction, while counts and
 * pairs come from the draft on each Draw.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;
using Rect = UnityEngine.Rect;

namespace Veldador.Workshop
{
    internal sealed class ShardcraftRecipes
    {
        private readonly string[] effects;
        /// <summary>
        /// Null until a card is clicked; the text line then shows general help.
        /// </summary>
        private string selected;
        private Vector2 scroll;

        internal ShardcraftRecipes(MooncraftDescriptions data)
        {
            // Only effects with no baseEffect get a card; the others are summed into their base by
            // FamilyCount.
            effects = data.Effects.Properties().Where(p => p.Value["baseEffect"] == null).Select(p => p.Name).ToArray();
        }

        internal void Draw(float width, MooncraftDescriptions data, ShardcraftDraft draft)
        {
            // Cards share the width evenly; 600 pixels and 4 types give 150-pixel cells with 5
            // pixels left between cards.
            float cell = width / effects.Length;
            for (int i = 0; i < effects.Length; i++)
            {
                string effect = effects[i];
                Rect cardArea = new Rect(i * cell, 0, cell - 5, 68);
                if (WorkshopControllerGui.Button(cardArea, GUIContent.none,
                    MooncraftTheme.Surface(UI.DialogTheme.Raised, selected == effect ? UI.DialogTheme.Gold : UI.DialogTheme.Border)))
                    selected = effect;
                MooncraftTheme.Image(new Rect(cardArea.center.x - 14, 3, 28, 28), "socket-" + effect);
                MooncraftTheme.Center(new Rect(cardArea.x + 2, 32, cardArea.width - 4, 34),
                    data.Name(effect) + " (" + draft.FamilyCount(effect) + ")", 11);
                ShardTooltip.Mark(cardArea, data, effect, 1);
            }
            string text = "All stone types above (loose quantity). Choose a type to see its recipe. Drag or click stones below to fill the center slots.";
            if (selected != null)
            {
                JToken ingredients = data.Effects[selected]?["ingredients"];
                // A type without ingredients is made by attuning a raw shard; otherwise its
                // components are listed by name.
                text = ingredients == null
                    ? data.Name(selected) + ": attune a raw moonshard in Moon shards for " + data.Catalog["attuneCoins"] + " coins."
                    : data.Name(selected) + " = " + string.Join(" + ", ingredients.Select(p => data.Name((string)p))) + ". Each component keeps its own rank.";
                text += " Rank I: " + data.Description(selected, 1);
            }
            MooncraftTheme.Text(new Rect(0, 74, width, 38), text, 12);
            MooncraftTheme.Text(new Rect(0, 116, width, 20), "Combinations from your bag", 14, null, false, true);
            Rect scrollArea = new Rect(0, 140, width, 46);
            float contentWidth = 0;
            // The summed button widths set the scroll content width, which is at least the view
            // width less 18, so every button can be scrolled to.
            foreach (ShardcraftDraft.Pair p in draft.Pairs) contentWidth += PairWidth(data, p);
            // The position taken before the buttons is passed to RevealCurrent afterwards, along
            // with the scroll offset by reference, so it can move the offset once the view closes.
            int position = QuestControllerActions.Position;
            scroll = GUI.BeginScrollView(scrollArea, scroll,
                new Rect(0, 0, Mathf.Max(width - 18, contentWidth), 28));
            // The prior enabled state is restored after the strip so the attuning lock does not
            // spill into later controls.
            bool previousEnabled = GUI.enabled;
            GUI.enabled &= !draft.Attuning;
            float x = 0;
            for (int i = 0; i < draft.Pairs.Count; i++)
            {
                ShardcraftDraft.Pair pair = draft.Pairs[i];
                float buttonWidth = PairWidth(data, pair);
                if (MooncraftTheme.Button(new Rect(x, 0, buttonWidth - 6, 28), PairLabel(data, pair), true))
                    draft.SelectPair(pair);
                x += buttonWidth;
            }
            if (draft.Pairs.Count == 0)
                MooncraftTheme.Text(new Rect(0, 2, width - 20, 24), "No valid pairs. Attune more stones or use different component ranks.", 12);
            GUI.enabled = previousEnabled;
            GUI.EndScrollView();
            QuestControllerActions.RevealCurrent(ref scroll, scrollArea.size, position);
        }

        private static string PairLabel(MooncraftDescriptions data, ShardcraftDraft.Pair pair)
        {
            return MooncraftCombination.Label(data, pair.Result) + " / " + pair.Coins + " coins";
        }

        private static float PairWidth(MooncraftDescriptions data, ShardcraftDraft.Pair pair)
        {
            // Each button is at least 260 pixels wide, or its label width plus 32, and is drawn 6
            // pixels narrower to leave a gap.
            return Mathf.Max(260, MooncraftTheme.Label(14).CalcSize(new GUIContent(PairLabel(data, pair))).x + 32);
        }
    }
}
