/*
 * Holds the camera framing settings, read once from PlayerPrefs when the class initialises and
 * clamped into fixed ranges. Zoom changes and saves only the distance. Set clamps and saves every
 * value, and Reset passes the same defaults the readers use.
 */
using UnityEngine;

namespace Veldador.Prototype
{
    /// <summary>Shared persisted framing knobs. The sliders interpret these as eye height above the
    /// feet plus world-scale units, while the old in-game button remains one-way and independent.</summary>
    public static class CameraFraming
    {
        private const string Prefix = "Veldador.CameraFraming.v1.";
        /// <summary>
        /// Static initialisers run in textual order, so Maximum is read before Distance clamps
        /// against it.
        /// </summary>
        public static float Maximum { get; private set; } = Read("Maximum", 26f, 8f, 40f);
        public static float Distance { get; private set; } = Read("Distance", 8f, .35f, Maximum);
        public static float HorizontalFov { get; private set; } = Read("HorizontalFov", 90f, 65f, 110f);
        public static float Pitch { get; private set; } = Read("Pitch", 20f, -8f, 66f);
        public static bool AutoFollow { get; private set; } = PlayerPrefs.GetInt(Prefix + "AutoFollow", 0) != 0;

        private static float Read(string name, float fallback, float min, float max)
        {
            float value = PlayerPrefs.GetFloat(Prefix + name, fallback);
            // Corrupt NaN or infinite values revert to the fallback; others are clamped, so a
            // stored 50 for Maximum reads as 40.
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);
        }

        public static void Zoom(float value)
        {
            Distance = Mathf.Clamp(value, .35f, Maximum);
            PlayerPrefs.SetFloat(Prefix + "Distance", Distance);
            PlayerPrefs.Save();
        }

        public static void Set(float distance, float maximum, float fov, float pitch, bool follow)
        {
            // Maximum is clamped first so Distance is limited by the new ceiling, not the old one.
            Maximum = Mathf.Clamp(maximum, 8f, 40f);
            Distance = Mathf.Clamp(distance, .35f, Maximum);
            HorizontalFov = Mathf.Clamp(fov, 65f, 110f);
            Pitch = Mathf.Clamp(pitch, -8f, 66f);
            AutoFollow = follow;
            PlayerPrefs.SetFloat(Prefix + "Maximum", Maximum);
            PlayerPrefs.SetFloat(Prefix + "Distance", Distance);
            PlayerPrefs.SetFloat(Prefix + "HorizontalFov", HorizontalFov);
            PlayerPrefs.SetFloat(Prefix + "Pitch", Pitch);
            PlayerPrefs.SetInt(Prefix + "AutoFollow", AutoFollow ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            Set(8f, 26f, 90f, 20f, false);
        }

        public static float VerticalFov(float aspect)
        {
            // Converts horizontal to vertical FOV through the tangents: 90° at aspect 16/9 gives
            // tan 45° = 1, divided by 1.778 is 0.5625, atan gives 29.4°, doubled to about 58.7°.
            // The 0.1 floor keeps a zero aspect from dividing by zero.
            return 2f * Mathf.Atan(Mathf.Tan(HorizontalFov * Mathf.Deg2Rad * .5f) / Mathf.Max(.1f, aspect)) * Mathf.Rad2Deg;
        }
    }
}
