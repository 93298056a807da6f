/*
 * Drives a waterfall built from child pieces. It scales the curtain and foam, passes dimensions
 * and flow speed to their shaders through one MaterialPropertyBlock, sets up mist and splash
 * particles through WaterfallParticles, and places and plays the sound. ApplyDimensions runs on
 * enable and from SetDimensions, sanitises every public value first, and ends with ApplySound. In
 * play mode ApplySound is also subscribed to EffectsPreferences.Changed; on disable it is
 * unsubscribed and the sound stops.
 */
using UnityEngine;
using Veldador.Game;

namespace Veldador.FullTown
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Veldador/Waterfall")]
    public sealed class Waterfall : MonoBehaviour
    {
        [Tooltip("Drop from the top pivot, in local metres.")]
        [Min(0.1f)] public float height = 6f;
        [Tooltip("Width across the lip, in local metres.")]
        [Min(0.1f)] public float width = 3f;
        [Tooltip("Foam footprint in front of the landing.")]
        [Min(0.1f)] public float foamDepth = 2f;
        [Tooltip("Animated flow speed; zero pauses the water.")]
        [Range(0f, 5f)] public float flowSpeed = 1f;
        [Range(0f, 2f), Tooltip("Zero disables the landing mist.")] public float mistAmount = 1f;
        [Range(0f, 2f), Tooltip("Zero disables the upward water splashes.")] public float splashAmount = 1f;
        [Range(0f, 1f)] public float soundVolume = 0.75f;
        [Min(0.1f), Tooltip("Full volume within this distance of the landing.")]
        public float soundNearDistance = 6f;
        [Min(1f), Tooltip("Sound fades to silence at this distance.")]
        public float soundFarDistance = 45f;

        /// <summary>
        /// Each child reference may be null, and every use below skips a null one.
        /// </summary>
        [HideInInspector] public AudioSource sound;
        [HideInInspector] public ParticleSystem mist, splashes;
        [HideInInspector] public Transform curtain, foam;
        [HideInInspector] public MeshRenderer curtainRenderer, foamRenderer;
        private MaterialPropertyBlock properties;

        private void OnEnable()
        {
            if (Application.isPlaying) EffectsPreferences.Changed += ApplySound;
            ApplyDimensions();
        }

        private void OnDisable()
        {
            EffectsPreferences.Changed -= ApplySound;
            if (sound != null) sound.Stop();
        }

        public void SetDimensions(float newHeight, float newWidth)
        { height = newHeight; width = newWidth; ApplyDimensions(); }

        public void ApplyDimensions()
        {
            // NaN or infinite sizes fall back to their defaults and others are floored at 0.1; the
            // sanitised values are written back to the fields.
            height = SafeSize(height, 6f); width = SafeSize(width, 3f); foamDepth = SafeSize(foamDepth, 2f);
            flowSpeed = float.IsNaN(flowSpeed) || float.IsInfinity(flowSpeed) ? 1f : Mathf.Clamp(flowSpeed, 0f, 5f);
            if (curtain != null) { curtain.localPosition = Vector3.zero; curtain.localScale = new Vector3(width, height, 1f); }
            if (foam != null)
            {
                // The foam sits just above the bottom of the drop and moves forward as foamDepth
                // grows; height 6 and foamDepth 2 place it at (0, -5.975, 0.4).
                foam.localPosition = new Vector3(0f, -height + 0.025f, 0.2f + foamDepth * 0.1f);
                foam.localScale = new Vector3(width * 1.4f, 1f, foamDepth * 1.3f);
            }
            // One property block is reused for both renderers, so they receive the same
            // _Dimensions and _FlowSpeed values.
            if (properties == null) properties = new MaterialPropertyBlock();
            properties.SetVector("_Dimensions", new Vector4(width, height, foamDepth, 0f));
            properties.SetFloat("_FlowSpeed", flowSpeed);
            if (curtainRenderer != null) curtainRenderer.SetPropertyBlock(properties);
            if (foamRenderer != null) foamRenderer.SetPropertyBlock(properties);
            mistAmount = SafeAmount(mistAmount); splashAmount = SafeAmount(splashAmount);
            WaterfallParticles.Apply(mist, width, height, mistAmount, true);
            WaterfallParticles.Apply(splashes, width, height, splashAmount, false);
            ApplySound();
        }

        private void ApplySound()
        {
            soundVolume = Mathf.Clamp01(SafeAmount(soundVolume));
            soundNearDistance = SafeSize(soundNearDistance, 6f);
            // The far distance is kept at least 1 beyond the near distance; near 6 with far 3
            // becomes far 7.
            soundFarDistance = Mathf.Max(soundNearDistance + 1f, SafeSize(soundFarDistance, 45f));
            if (sound == null) return;
            sound.transform.localPosition = new Vector3(0f, -height + 0.4f, 0.3f);
            sound.minDistance = soundNearDistance; sound.maxDistance = soundFarDistance;
            // The preference volume scales the sound only in play mode; in the editor the raw
            // soundVolume is used.
            sound.volume = soundVolume *
                (Application.isPlaying ? EffectsPreferences.Volume : 1f);
            // Playback needs play mode, an active and enabled component, a nonzero volume and
            // EffectsPreferences.Audible; otherwise the source is stopped. Play is skipped when
            // the source is already playing, so the clip does not restart.
            if (Application.isPlaying && isActiveAndEnabled && soundVolume > 0f && EffectsPreferences.Audible)
            {
                if (!sound.isPlaying) sound.Play();
            }
            else sound.Stop();
        }

        private static float SafeAmount(float value)
        {
            // Non-finite input becomes 1 and everything else is clamped to 0..2; soundVolume is
            // clamped again to 0..1 by its caller.
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Clamp(value, 0f, 2f);
        }

        private static float SafeSize(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Max(0.1f, value);
        }
    }
}
