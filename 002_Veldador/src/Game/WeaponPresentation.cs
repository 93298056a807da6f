/*
 * Turns weapon combat rules, parsed once from the Hud/weapon-combat text resource, into display
 * strings and numbers for weapons and their moonshard sockets. BaseDamage grows with the item's
 * required level. ActionStats scales it by keeper level and an enemy-level penalty, and the effect
 * texts derive bonus percentages from the socket rank clamped to 1–4. Off-hand items are described
 * through GuardPresentation instead.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class WeaponPresentation
    {
        static JObject rules;
        /// <summary>
        /// Parsed on first access and cached for the process; every rule lookup below goes through
        /// it.
        /// </summary>
        static JObject Rules => rules ??= JObject.Parse(Resources.Load<TextAsset>("Hud/weapon-combat").text);
        public static bool IsWeapon(JObject item) => (string)item?["slot"] == "weapon" || (string)item?["slot"] == "offhand";
        /// <summary>
        /// A moonshard counts as a weapon effect only if the rules list it; any other is shown as
        /// armor-only.
        /// </summary>
        public static bool Allowed(string effect) => effect != null && Rules["effects"]?[effect] != null;
        internal static string EffectName(string effect) => (string)Rules["effects"]?[effect ?? ""]?["name"] ?? "Attack";

        public static string HarnessEffect(string effect, int rank, bool guard)
        {
            var cfg = Rules["petHarness"]?[effect];
            // Effects without a harness entry give an empty string.
            if (cfg == null) return "";
            string key = guard ? "guard" : "attack";
            // The value grows by one per rank above 1, e.g. base attack 5 at rank 3 gives 7.
            int value = (int)cfg[key] + rank - 1, seconds = (int)cfg[key + "Seconds"];
            return guard ? $"Blocks up to {value} damage every {seconds}s." : $"Deals up to {value} damage every {seconds}s.";
        }

        public static string Quality(JObject item)
        {
            // Non-weapons and armor shards keep their stored quality; other weapons are "fine" if
            // any socket holds a moonshard, else "sturdy".
            if (!IsWeapon(item) || (bool?)item?["armorShard"] == true) return (string)item?["quality"];
            return System.Linq.Enumerable.Any(ArmorPresentation.Sockets(item), s => !string.IsNullOrEmpty((string)s?["moonshard"])) ? "fine" : "sturdy";
        }
        /// <summary>
        /// Required level is clamped to 1–60; level 1 adds nothing, and each level above it adds
        /// damagePerWeaponLevel.
        /// </summary>
        public static int BaseDamage(JObject item) => (int)Rules["baseDamage"] +
            (Mathf.Clamp(ArmorPresentation.RequiredLevel(item), 1, 60) - 1) * (int)Rules["damagePerWeaponLevel"];

        internal static string ActionStats(JObject item, JObject socket, int keeper, int enemy)
        {
            // The penalty applies only when the enemy outranks the keeper and is floored at
            // minimumDamageMultiplier; e.g. with penalty 0.1 and floor 0.5, three levels higher
            // gives 0.7 and eight gives 0.5.
            double enemyScale = System.Math.Max((double)Rules["minimumDamageMultiplier"], 1 - System.Math.Max(0, enemy - keeper) * (double)Rules["enemyLevelPenalty"]);
            int strike = RoundDamage((BaseDamage(item) + (keeper - 1) * (double)Rules["damagePerKeeperLevel"]) * enemyScale);
            string effect = (string)socket?["moonshard"];
            if (!Allowed(effect)) return $"Deal {strike} damage";
            int rank = Mathf.Clamp(((int?)socket?["rank"]) ?? 1, 1, 4);
            // Bonus is strike × fraction × rank, e.g. strike 40, fraction 0.05 and rank 3 give 6.
            int bonus = RoundDamage(strike * (double)Rules["effectFractionPerRank"] * rank);
            int bleedTotal = (int)Rules["bleedTicks"] * (int)Rules["bleedInterval"];
            string first = effect switch
            {
                "vitality" => $"{bonus} bleed damage over {bleedTotal} seconds",
                "warding" => $"+{bonus} strike damage",
                "fortune" => "Force the next attack to miss",
                _ => $"Deal {bonus} extra damage; heal half the drain, capped by gem rank"
            };
            return $"{first}\nCrit: +{bonus} damage";
        }

        public static string Summary(JObject item)
        {
            if (item == null) return "No weapon equipped";
            if (GuardPresentation.IsOffhand(item)) return $"Defensive off-hand · Guard\n{GuardPresentation.Description(System.Linq.Enumerable.FirstOrDefault(ArmorPresentation.Sockets(item)))}";
            int level = ArmorPresentation.RequiredLevel(item), damage = BaseDamage(item);
            string quality = Quality(item) == "fine" ? "Blue (gemstone included)" : "Normal";
            return $"Level {level} · {quality}\nBase damage: {damage}\n{Effect(System.Linq.Enumerable.FirstOrDefault(ArmorPresentation.Sockets(item)))}\nCombat scales with Keeper, weapon and enemy levels.";
        }
        static string AbilityDetail(string effect, int percent) => effect switch
        {
            "warding" => $"+{percent}% strike damage immediately",
            "vitality" => $"{percent}% strike damage over three 1-second ticks",
            "fortune" => "Enemy misses its next attack; no consecutive forced misses",
            _ => $"+{percent}% strike damage; heal half the actual drain, capped at 2/3/4/5% max HP by rank"
        };

        internal static string CardEffect(JObject socket)
        {
            string effect = (string)socket["moonshard"];
            if (!Allowed(effect)) return "Armor only";
            int rank = Mathf.Clamp(((int?)socket["rank"]) ?? 1, 1, 4);
            // The same fraction as a rounded percent, e.g. 0.05 at rank 3 gives 15.
            int percent = Mathf.RoundToInt((float)Rules["effectFractionPerRank"] * rank * 100);
            return $"{EffectName(effect)} · {AbilityDetail(effect, percent)}";
        }

        public static string Effect(JObject socket, bool offhand = false)
        {
            if (offhand) return GuardPresentation.Description(socket);
            string effect = (string)socket?["moonshard"];
            // Tells an empty socket apart from having no socket at all.
            if (string.IsNullOrEmpty(effect)) return socket != null ? "Socket: empty" : "Socket: fit at Tailoring";
            if (!Allowed(effect)) return "Hybrid: armor only. Extract at Lapidary.";
            int rank = Mathf.Clamp(((int?)socket["rank"]) ?? 1, 1, 4);
            // Base chance plus chancePerRank for each rank above 1.
            int chance = (int)Rules["effects"][effect]["chance"] + (rank - 1) * (int)Rules["chancePerRank"];
            int percent = Mathf.RoundToInt((float)Rules["effectFractionPerRank"] * rank * 100);
            string detail = AbilityDetail(effect, percent);
            return $"{Rules["effects"][effect]["name"]} · Rank {rank}\n{chance}% base Crit chance on a successful hit\nCrit: +{percent}% strike damage once\nKnife ability: {detail}\nCooldown: {Rules["abilityBaseCooldown"]}s at every rank and Keeper level.";
        }

        /// <summary>
        /// Rounds halves away from zero and never returns less than 1, e.g. 2.5 gives 3 and 0.2
        /// gives 1.
        /// </summary>
        internal static int RoundDamage(double n) => Mathf.Max(1, System.Convert.ToInt32(System.Math.Round(n, System.MidpointRounding.AwayFromZero)));
    }
}
