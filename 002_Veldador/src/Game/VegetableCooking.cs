/*
 * Handles the vegetable choice for cooking: counting usable crops, drawing the picker and listing
 * ingredients. Counts combine per-crop stock under cooking.crops with the generic inventory
 * vegetables basket, which can stand in for any crop. Draw runs every GUI frame and keeps the
 * chosen crop and the expanded flag on the instance between frames. It returns the variant recipe
 * for the chosen crop, or null when the recipe takes no vegetable or nothing is chosen.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UI = Veldador.UI;

namespace Veldador.Game
{
    internal sealed class VegetableCooking
    {
        /// <summary>
        /// expanded starts true, so the grid stays open until a choice is made.
        /// </summary>
        string crop; bool expanded = true;

        public static int Count(HudSnapshot keeper, string id) => Count(keeper.State, id);
        public static int Count(JObject state, string id)
        {
            // "vegetables" asks for everything: the basket plus the sum of all crop counts, e.g.
            // basket 2 with carrot 3 and tomato 1 gives 6.
            if (id == "vegetables") return ((int?)state?["inventory"]?[id] ?? 0) + ((state?["cooking"]?["crops"] as JObject)?.Properties().Sum(p => (int)p.Value) ?? 0);
            // Ids that CropName renames are known crops and count their own stock plus the whole
            // basket; any other id falls through to plain inventory.
            if (CropName(id) != id) return ((int?)state?["cooking"]?["crops"]?[id] ?? 0) + ((int?)state?["inventory"]?["vegetables"] ?? 0);
            return (int?)state?["inventory"]?[id] ?? 0;
        }

        public JToken Draw(JArray recipes, JToken basis, HudSnapshot keeper, System.Action refresh)
        {
            string family = (string)basis["id"];
            JToken[] choices = System.Linq.Enumerable.ToArray(recipes.OfType<JToken>()
                .Where(r => (string)r["baseRecipe"] == family && r["crop"] != null));
            // Only these three base recipes offer a vegetable choice; any other returns null
            // before anything is drawn.
            if (family != "roasted-vegetables" && family != "hearty-stew" && family != "grilled-meat") return null;

            GUILayout.Space(8); GUILayout.Label("CHOOSE VEGETABLE", UI.DialogTheme.Eyebrow);
            if (choices.Length == 0)
            {
                GUILayout.Label("Vegetable choices are not available from the server yet. Refresh the recipes to choose a vegetable.", UI.DialogTheme.Small);
                if (QuestControllerActions.LayoutButton("Refresh vegetable choices", UI.DialogTheme.Tab, GUILayout.Height(34))) refresh();
                return null;
            }
            // Drops a saved crop that is no longer among the variants, so a stale choice cannot
            // select a missing recipe.
            if (!choices.Any(r => (string)r["crop"] == crop)) crop = null;
            JToken selected = System.Linq.Enumerable.FirstOrDefault(choices, r => (string)r["crop"] == crop);
            string label = crop == null ? "Select a vegetable below" : CropName(crop);
            if (VegetableChoiceButtons.Selector(crop, label, crop == null ? 0 : Count(keeper, crop), expanded)) expanded = !expanded;
            int basket = keeper.State?["inventory"]?["vegetables"]?.Value<int>() ?? 0;
            if (basket > 0) GUILayout.Label(basket + " earlier-harvest vegetables can be used for any choice. Cooking deducts them once.", UI.DialogTheme.Small);
            if (expanded)
            {
                GUILayout.Space(6);
                // Two columns of 56-pixel tiles on a 64-pixel pitch: height is ceil(n/2)*64-8,
                // e.g. 5 choices give 3 rows and 184 pixels.
                int n = choices.Length; Rect grid = GUILayoutUtility.GetRect(1, Mathf.Ceil(n / 2.0f) * 64 - 8, GUILayout.ExpandWidth(true));
                float width = (grid.width - 8) / 2;
                for (int i = 0; i < n; i++)
                {
                    JToken r = choices[i]; string id = (string)r["crop"]; string target = id;
                    // i%2 picks the column and i/2 the row, e.g. i=3 is column 1, row 1. A tap
                    // selects that crop, returns its recipe this same frame and collapses the
                    // grid.
                    if (VegetableChoiceButtons.Choice(new Rect(grid.x + i % 2 * (width + 8), grid.y + i / 2 * 64, width, 56), id, CropName(id),
                        Count(keeper, id), (float)r["healing"], crop == target)) { crop = target; selected = r; expanded = false; }
                }
            }
            return selected;
        }

        public static string CropName(string id) => id switch { "carrot" => "Carrots", "ginger" => "Ginger", "pepper" => "Bell peppers",
            "eggplant" => "Eggplant", "tomato" => "Tomatoes", "cabbage" => "Cabbage", "pumpkin" => "Pumpkins", _ => id };
        public static void Ingredients(HudSnapshot keeper, JObject ingredients, int portions)
        {
            foreach (var (id, quantity) in ingredients)
            {
                Rect r = GUILayoutUtility.GetRect(1, 48, GUILayout.ExpandWidth(true));
                GUI.Box(r, GUIContent.none, UI.DialogTheme.Tile);
                Texture2D art = HudInventoryExtras.Icon(id);
                if (art != null) GUI.DrawTexture(new Rect(r.x + 5, r.y + 5, 38, 38), art, ScaleMode.ScaleToFit);
                // Ids listed under cooking.crops get the crop name; anything else uses the
                // keeper's material name.
                string name = keeper.State?["cooking"]?["crops"]?[id] != null ? CropName(id) : keeper.MaterialName(id);
                // Required is the per-portion quantity times portions, e.g. 2 per portion for 3
                // portions shows "/ 6 required".
                GUI.Label(new Rect(r.x + 52, r.y + 3, r.width - 58, 43),
                    name + "\n" + Count(keeper, id) + " / " + ((int)quantity * portions) + " required", UI.DialogTheme.Body);
            }
        }
    }
}
