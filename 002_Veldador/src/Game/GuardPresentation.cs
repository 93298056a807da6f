/*
 * Turns the off-hand Guard rules, parsed once from the Hud/offhand-guard text resource and cached
 * in a static field, into rank and tooltip text. Gem ranks are clamped to 1 to 4 and used as
 * indexes 0 to 3 into each effect's arrays.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class GuardPresentation
    {
        private static JObject rules;
        internal static JObject Rules => rules ??= JObject.Parse(Resources.Load<TextAsset>("Hud/offhand-guard").text);
        public static bool IsOffhand(JObject item) => (string)item?["slot"] == "offhand";
        /// <summary>
        /// Returns null for an effect with no rule entry. Renewal and any other effect not matched
        /// by name use the default healing text.
        /// </summary>
        public static string RankDetail(string effect, int gemRank)
        {
            var definition = Rules["effects"]?[effect ?? ""];
            if (definition == null) return null;
            var rank = Mathf.Clamp(gemRank, 1, 4) - 1; var seconds = definition["seconds"][rank].ToString();
            return effect switch
            {
                "warding" => string.Format("Reduce the next incoming hit by {0}% within {1}s.", definition["reduction"][rank], seconds),
                "vitality" => string.Format("Protection budget: {0}% of maximum health for {1}s.", definition["buffer"][rank], seconds),
                "fortune" => string.Format("Reduce the next hit by {0}% within {1}s.",
                    definition["reduction"][rank], seconds),
                _ => string.Format("Restore {0}% maximum health over {1}s. No extra damage reduction.", definition["healing"][rank], seconds)
            };
        }
        /// <summary>
        /// Passes rank + 1 to RankDetail, which clamps it again to the same value, so a socket rank
        /// of 0 reads index 0 and is shown as Rank 1.
        /// </summary>
        public static string Description(JObject socket)
        {
            var effect = (string)socket?["moonshard"]; var definition = Rules["effects"]?[effect ?? ""];
            if (definition == null) return "Fit a Warden, Vitality, Fortune or Renew gem to unlock Guard.";
            var rank = Mathf.Clamp((int?)socket?["rank"] ?? 1, 1, 4) - 1;
            string detail = RankDetail(effect, rank + 1);
            return string.Format("{0} · {1} · Rank {2}\n{3}\nGuard · {4}s cooldown. Combined armor, Guard and companion reduction caps at 60%. Independent of Attack.\nCan be raised before your first attack. No passive stats or bonus strike damage.",
                definition["gem"], definition["name"], rank + 1, detail, Rules["cooldown"]);
        }
    }
}
