using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    // Authoritative defeat lifecycle for one remote keeper.  A new generation
    // is detected from the peer's resurrection count.  While the position is
    // not ready the received pose is held, so the respawn teleport stays
    // off-screen without extrapolating a new path.
    public sealed class RemoteKeeperLife
    {
        bool initialized;
        int generation;
        float riseUntil;
        public bool Dead { get; private set; }
        public bool Resurrecting { get { return !Dead && Time.unscaledTime < riseUntil; } }
        public bool HoldPosition { get; private set; }

        // Returns true only when this update begins a rise: a new defeat
        // generation or the end of a reported death.
        public bool Present(JObject peer)
        {
            JObject motion = peer["combatMotion"] as JObject;
            if (motion == null) return false;
            int next = (int?)motion["resurrections"] ?? 0;
            bool held = (bool?)motion["positionReady"] == false;
            bool wasDead = Dead;
            // The first update only records the count, so a keeper seen after earlier respawns is
            // not treated as rising.
            bool freshDeath = initialized && next != generation;
            Dead = (bool?)motion["dead"] == true || (held && (freshDeath || wasDead));
            HoldPosition = Dead || held;
            // While held, the generation is not recorded, so the rise still starts once the
            // position is ready.
            if (held) return false;
            bool rising = freshDeath || (wasDead && !Dead);
            // The rise lasts 2.2 seconds from the update that ends the death.
            if (rising && !Dead) riseUntil = Time.unscaledTime + 2.2f;
            initialized = true;
            generation = next;
            return rising;
        }
    }
}
