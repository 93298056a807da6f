using System;
using UnityEngine;

namespace Veldador.Game
{
    // Decides which wildlife region the player is in: among the active regions
    // containing the point, the one with the lowest minimum level.
    public sealed class PlayerRegionStreaming
    {
        public UnityWildlifeRegion Current { get; private set; }
        UnityWildlifeRegion[] regions = Array.Empty<UnityWildlifeRegion>();

        public void SetRegions(UnityWildlifeRegion[] value)
        {
            regions = value ?? Array.Empty<UnityWildlifeRegion>();
            // Clearing Current makes the next Update report a change even if the owner is the
            // same.
            Current = null;          // re-evaluate on the next sighting
        }

        // True only when the player's home region actually changed, so a
        // sighting may trigger a load without spamming every sample.
        public bool Update(Vector3 player)
        {
            var owner = Owner(player);
            var changed = Current != owner;
            Current = owner;
            return changed;
        }

        public UnityWildlifeRegion Owner(Vector3 point)
        {
            UnityWildlifeRegion best = null;
            foreach (var region in regions)
            {
                // Regions with a boundary but no built outline are skipped rather than tested.
                if (region == null || !region.isActiveAndEnabled || (region.boundary != null && region.boundary.Length > 0 && !region.HasOutline)) continue;
                // Ties on MinLevel keep the earlier region in the array.
                if (region.Contains(point) && (best == null || region.MinLevel < best.MinLevel)) best = region;
            }
            return best;
        }

        // A spawner anchored outside the active home may still roam into it
        // when it shares the home's level band.
        public bool Allows(Vector3 home)
        {
            var owner = Owner(home);
            // A home outside every region is always allowed; inside one, it needs a current region
            // with the same level band.
            return owner == null || Current != null && owner.levelBand == Current.levelBand;
        }
    }
}
