using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    // The food bar has three cooking-type slots: Stir Fry first, then Filet,
    // then Hot Pot. Each slot holds one equip-eligible meal of its own type.
    public sealed class FoodSlotSelection
    {
        private static readonly string[] Defaults =
            { "roasted-vegetables", "grilled-meat", "hearty-stew" };
        /// <summary>
        /// A clone, so changing a slot never alters the shared Defaults.
        /// </summary>
        private readonly string[] chosen = (string[])Defaults.Clone();

        /// <summary>
        /// Bumped on every Restore and successful Equip so dependents can detect a change.
        /// </summary>
        public int Revision { get; private set; }

        public string Get(int column) => column >= 0 && column < 3 ? chosen[column] : null;

        // A meal belongs on a slot only when it has no `effect`, is not a spicy
        // meal, and has a cooking type mapping to slots 1-3.
        public static bool CanEquip(JToken recipe)
        {
            // This check on effect alone rejects a spicy meal even if its id lacks the prefix.
            if (recipe == null || recipe["effect"] != null) return false;
            if ((((string)recipe["id"]) ?? "").StartsWith("spicy-", StringComparison.Ordinal)) return false;
            return Category(recipe) >= 0;
        }

        // Derived from the food's own cooking base, so the slot is a property of
        // the food.
        // 0 = Stir Fry type, 1 = Filet type, 2 = Hot Pot type, -1 = not bar-sized.
        public static int Category(JToken recipe)
        {
            // Substring matching means a custom meal whose base recipe contains a family keyword
            // joins that family.
            string basis = (string)recipe?["baseRecipe"] ?? (string)recipe?["id"] ?? "";
            if (basis.Contains("stir-fry") || basis.Contains("roasted-vegetables")) return 0;
            if (basis.Contains("filet") || basis.Contains("grilled-meat")) return 1;
            if (basis.Contains("hot-pot") || basis.Contains("hearty-stew")) return 2;
            return -1;
        }

        // Restoring from the profile's food-selection: each saved id counts only if
        // it still names a real equip-eligible meal of that food type. Anything else
        // falls back to the defaults rather than leaving a stale or unknown
        // action in a slot.
        public void Restore(string serialized, JToken catalog)
        {
            // Defaults are reset first, so empty input, bad JSON or a shorter array still leaves
            // every slot filled.
            System.Array.Copy(Defaults, chosen, 3);
            if (!string.IsNullOrEmpty(serialized))
            {
                try
                {
                    var parsed = JArray.Parse(serialized);
                    for (int column = 0; column < System.Math.Min(3, parsed.Count); column++)
                    {
                        // Non-string entries become null and never match a meal, so that slot
                        // keeps its default.
                        var id = parsed[column].Type == JTokenType.String ? (string)parsed[column] : null;
                        var meal = catalog != null ? catalog.FirstOrDefault(r => (string)r["id"] == id) : null;
                        // A saved id placed in the wrong column is rejected even if the meal
                        // itself is equip-eligible.
                        if (CanEquip(meal) && Category(meal) == column) chosen[column] = id;
                    }
                }
                catch (JsonException) { }
            }
            Revision++;
        }

        public bool Equip(JToken recipe, int owned)
        {
            int column = Category(recipe);
            // Equipping needs at least one owned portion but does not consume it.
            if (!CanEquip(recipe) || column < 0 || owned <= 0 || string.IsNullOrEmpty((string)recipe?["id"])) return false;
            chosen[column] = (string)recipe["id"];
            Revision++;
            return true;
        }

        public string Serialize()
        {
            return new JArray(chosen).ToString(Formatting.None);
        }

        public JToken Recipe(JToken catalog, int column)
        {
            return catalog == null
                ? null
                : catalog.FirstOrDefault(r => (string)r["id"] == Get(column));
        }
    }
}
