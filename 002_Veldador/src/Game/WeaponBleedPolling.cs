/*
 * Finds the first living, visible animal whose weapon bleed by this viewer is due and who is still
 * in reach of the player. In shared worlds the records come from the shared wildlife state,
 * otherwise from the session's own combat state.
 */
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    internal static class WeaponBleedPolling
    {
        internal static WildlifeActor Next(TownWildlife world, WorkshopSession session)
        {
            JObject records = (world.Shared ? session.SharedWildlife?["records"] : session.State?["wildlifeCombat"]) as JObject;
            string viewer = world.Shared ? world.SharedViewer : "";
            // Clock time is divided by 1000 so that it compares with nextAt.
            double now = TownClock.Now/1000.0;
            foreach (WildlifeActor animal in world.Animals)
            {
                if (animal == null || animal.Health <= 0 || animal.Retreating ||
                    !animal.gameObject.activeInHierarchy) continue;
                // Skips animals with no bleed entry, a bleed by another actor, a tick not yet due,
                // or a player outside the chase area or failing the segment check.
                if (records?[animal.Id]?["weaponBleed"] is not JObject bleed || (string)bleed["actor"] != viewer ||
                    (double)bleed["nextAt"] > now || !animal.Habitat.ChaseContains(WildlifeHabitat.Browser(world.PlayerPosition)) ||
                    !animal.Habitat.Segment(WildlifeHabitat.Browser(world.PlayerPosition), WildlifeHabitat.Browser(animal.GroundPosition))) continue;
                return animal;
            }
            return null;
        }
    }
}
