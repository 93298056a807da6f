using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Town-wide light rain settings, loaded from Resources/Weather/RainSettings. Zones decide
    /// where and how often it rains; these give the look and the ambient volume where no zone
    /// says otherwise, and the length of one weather spell.
    /// </summary>
    public sealed class RainSettings : ScriptableObject
    {
        [Range(0f, 1f)] public float rainIntensity = 0.2f;
        [Range(0f, 1f)] public float rainHaze = 0.15f;
        [Tooltip("Ambient rain volume at full strength and the usual 0.2 intensity.")]
        [Range(0f, 1f)] public float volume = 0.22f;
        [Tooltip("Minutes of town time in one weather spell. A spell rains or stays dry as a whole.")]
        public float spellMinutes = 20f;
    }
}
