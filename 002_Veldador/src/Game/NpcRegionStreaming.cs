using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Decides which NPCs are presented, based on the player's streamed wildlife regions.</summary>
    public sealed class NpcRegionStreaming
    {
        /// <summary>
        /// Region data is found once on first Refresh; regions added to the scene later are not
        /// picked up.
        /// </summary>
        private readonly PlayerRegionStreaming regions = new PlayerRegionStreaming();
        private bool initialized;
        private float nextCheck;

        public bool Refresh(Vector3 player)
        {
            if (!initialized) { regions.SetRegions(Object.FindObjectsByType<UnityWildlifeRegion>(FindObjectsSortMode.None)); initialized = true; }
            // Uses unscaled time so the 0.25 s region check keeps running while the game is paused
            // or slowed.
            if (Time.unscaledTime < nextCheck) return false;
            nextCheck = Time.unscaledTime + 0.25f;
            regions.Update(player);
            return true;
        }

        /// <summary>NPCs held by combat, dialogue, the presentation budget or looting are retained even
        /// outside the streamed regions.</summary>
        public bool Includes(JObject data, NpcActor existing, JObject clock, double now, Vector3 player)
        {
            if (existing != null && (GameFlow.Current?.GetComponent<NpcCombat>()?.RetainsPresentation(existing) == true
                || NpcPresentationBudget.Protected(clock, now, NpcDialogue.ActiveActor == existing)
                || NpcLoot.Collecting || CombatLootView.HasNpc(existing.CombatState?["corpseLoot"] as JObject) && Vector3.Distance(existing.transform.position, player) <= 35f)) return true;
            // The x coordinate is negated to convert stored NPC positions into Unity world space;
            // y is ignored for region tests.
            return regions.Allows(new Vector3(-(float)data["x"], 0f, (float)data["z"]));
        }
    }
}
