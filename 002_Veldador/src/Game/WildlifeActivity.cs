/*
 * Decides whether a zone's animal is shown: when the zone is active in the current clock phase,
 * while a fight is still running, or when it is dead with loot waiting.
 */
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    public static class WildlifeActivity
    {
        public static bool Active(JToken zone, TownClock.Snapshot clock)
        {
            // Dusk and Night use activeNight, defaulting to true; other phases use activeDay,
            // which defaults to true for every species except bats.
            if (clock.Phase == "Dusk" || clock.Phase == "Night") return (bool?)zone?["activeNight"] ?? true;
            return (bool?)zone?["activeDay"] ?? (string)zone?["species"] != "bat";
        }

        public static bool FightContinues(JToken record, double nowSeconds)
        {
            double lastStrike = (double?)record?["lastStrike"] ?? 0;
            int health = (int?)record?["health"] ?? 0;
            // Only wounded, living animals struck within the last 120 seconds count as still
            // fighting.
            return health > 0 && health < ((int?)record?["maxHealth"] ?? 0) && lastStrike > 0 && nowSeconds - lastStrike < 120;
        }

        public static bool Visible(JToken zone, TownClock.Snapshot clock, JToken record, double nowSeconds)
        {
            if (Active(zone, clock) || FightContinues(record, nowSeconds)) return true;
            // Missing health counts as 1, so loot keeps only dead records visible.
            return ((int?)record?["health"] ?? 1) <= 0 && (CombatLootView.Has(record) || (bool?)record?["hasLoot"] == true);
        }
    }
}
