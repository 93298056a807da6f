using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Sky tests for single rain drops.</summary>
    public static class RainExposure
    {
        static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Tests the column through a drop's starting point. Anything overhead within 60 m, a roof
        /// or rock, shelters it and no drop starts there. Otherwise the drop falls at 9 m/s and its
        /// lifetime ends at the nearest surface below, at most 30 m down; a start inside a surface
        /// gives no drop.
        /// </summary>
        public static bool TryColumn(PhysicsScene physics, Vector3 sample, out float lifetime)
        {
            lifetime = 0f;
            if (physics.Raycast(sample, Vector3.up, hits, 60f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore) > 0) return false;
            int count = physics.Raycast(sample, Vector3.down, hits, 30f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float fall = 30f;
            for (int i = 0; i < count; i++) fall = Mathf.Min(fall, hits[i].distance);
            lifetime = fall / 9f;
            return fall > 0f;
        }
    }
}
