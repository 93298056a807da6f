/*
 * Holds the effects switch and volume, read lazily from PlayerPrefs on first access and written
 * back by Set, which raises Changed only when a value actually changes.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    public static class EffectsPreferences
    {
        private const string Key = "veldador.effects.v1.";
        private static bool loaded, enabled = true;
        private static float volume = .55f;

        public static bool Enabled { get { Load(); return enabled; } }
        public static float Volume { get { Load(); return volume; } }
        public static bool Audible { get { return Enabled && Volume > 0f; } }
        public static event Action Changed;

        private static void Load()
        {
            if (loaded) return;
            enabled = PlayerPrefs.GetInt(Key + "enabled", 1) != 0;
            volume = Valid(PlayerPrefs.GetFloat(Key + "volume", .55f));
            loaded = true;
        }

        /// <summary>
        /// NaN or infinite values fall back to the .55 default; others are clamped to 0..1, so
        /// Set(true, 1.7) stores 1.
        /// </summary>
        private static float Valid(float value) => float.IsNaN(value) || float.IsInfinity(value)
            ? .55f : Mathf.Clamp01(value);

        public static void Set(bool on, float value)
        {
            Load();
            value = Valid(value);
            if (enabled == on && Mathf.Approximately(volume, value)) return;
            enabled = on; volume = value;
            PlayerPrefs.SetInt(Key + "enabled", enabled ? 1 : 0);
            PlayerPrefs.SetFloat(Key + "volume", volume);
            PlayerPrefs.Save();
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Clears the cache and listeners at startup so sessions without a domain reload reread
        /// saved values and drop stale handlers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { loaded = false; Changed = null; }
    }
}
