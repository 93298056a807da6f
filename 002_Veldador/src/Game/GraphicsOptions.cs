/*
 * Holds one set of graphics choices as a serializable value and pulls any stored values back into
 * supported ranges. Validate clamps each float, using the upper fallback for NaN or infinity,
 * resets an unlisted frame limit to 60 and renames an unknown preset to Custom; Copy gives a
 * shallow clone that callers can edit without touching a shared instance.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    [Serializable] public sealed class GraphicsOptions
    {
        public const float MinViewDistance = 80f;
        public const float MaxViewDistance = 120f;
        public string preset = "High"; public float renderScale = 1f; public float viewDistance = 120f; public float vegetation = 1f; public float lod = 2f; public int frameLimit = 60; public int shadows = 2; public int textures; public bool effects = true;
        public GraphicsOptions Copy() { return (GraphicsOptions)MemberwiseClone(); }
        public void Validate()
        {
            renderScale = Bound(renderScale, .50f, 1f, 1f);
            // A Low preset with a 100 m view distance is moved to 80 m, and a Balanced preset with
            // 140 m is moved to 100 m, before clamping.
            if (preset == "Low" && viewDistance == 100f) { viewDistance = MinViewDistance; }
            if (preset == "Balanced" && viewDistance == 140f) { viewDistance = 100f; }
            viewDistance = Bound(viewDistance, MinViewDistance, MaxViewDistance, MaxViewDistance);
            vegetation = Bound(vegetation, 0f, 1f, 1f);
            lod = Bound(lod, .40f, 2f, 2f);
            shadows = Mathf.Clamp(shadows, 0, 2); textures = Mathf.Clamp(textures, 0, 2);
            if (frameLimit != 30 && frameLimit != 60 && frameLimit != 120 && frameLimit != -1) { frameLimit = 60; }
            if (preset != "Low" && preset != "Balanced" && preset != "High") { preset = "Custom"; }
        }
        private static float Bound(float value, float min, float max, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);
        }
    }
}
