using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// How light rain looks and sounds at an intensity from 0 to 1, where 0.2 is the usual drizzle.
    /// At 0.2 the streaks match the rain effect's own defaults, 0.025 by 0.28 at 0.34 alpha, with
    /// 66 drops a second and an audio gain of 1.
    /// </summary>
    public static class RainPresentation
    {
        /// <summary>
        /// Drops emitted per second at full strength. At most 170, which a drop life of about one
        /// second keeps within the effect's 192 particles.
        /// </summary>
        public static float EmissionRate(float intensity) => Mathf.Lerp(40f, 170f, Mathf.Clamp01(intensity));
        public static float StreakWidth(float intensity) => Mathf.Lerp(0.02f, 0.045f, Mathf.Clamp01(intensity));
        public static float StreakLength(float intensity) => Mathf.Lerp(0.25f, 0.4f, Mathf.Clamp01(intensity));
        public static float Opacity(float intensity) => Mathf.Lerp(0.3f, 0.5f, Mathf.Clamp01(intensity));
        /// <summary>Multiplies the ambient volume: 1 at intensity 0.2, 1.8 at 1.</summary>
        public static float AudioGain(float intensity) => Mathf.Lerp(0.8f, 1.8f, Mathf.Clamp01(intensity));

        /// <summary>
        /// The haze the view eases towards: the zone's haze scaled by the rain strength, and none
        /// while sheltered.
        /// </summary>
        public static float HazeTarget(float strength, float haze, bool sheltered) =>
            sheltered ? 0f : Mathf.Clamp01(strength) * Mathf.Clamp01(haze);

        /// <summary>
        /// Pulls the fog end from far towards lowerBound by the haze: a haze of 0.15 moves it 15
        /// percent of the way, and 1 moves it all the way. It never ends nearer than lowerBound.
        /// </summary>
        public static float FogEnd(float lowerBound, float far, float haze) =>
            Mathf.Lerp(far, Mathf.Min(lowerBound, far), Mathf.Clamp01(haze));
    }
}
