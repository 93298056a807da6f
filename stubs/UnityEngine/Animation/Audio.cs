// Unity stand-in: audio sources, clips and listeners. Nothing is heard; a playing source reports isPlaying and time from Time.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal AudioClip() { }
        public float length { get; internal set; }
        public bool LoadAudioData() => true;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        float sourceVolume = 1f, blend, doppler = 1f;
        int sourcePriority = 128;
        // Playback: the clip position at `since` (unscaled time), and whether it runs or is paused.
        bool started, paused;
        double position;
        float since;

        public AudioClip clip { get; set; }
        public float volume { get => sourceVolume; set => sourceVolume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public int priority { get => sourcePriority; set => sourcePriority = Math.Max(0, Math.Min(256, value)); }
        public float dopplerLevel { get => doppler; set => doppler = Mathf.Clamp(value, 0f, 5f); }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        // A source plays until its clip's length has passed at its pitch, or for ever when it loops.
        public bool isPlaying => started && !paused && clip != null && (loop || Elapsed() < clip.length);
        public float time
        {
            get
            {
                if (clip == null || !started) return 0f;
                double at = Elapsed();
                if (loop) return clip.length > 0f ? (float)(at % clip.length) : 0f;
                return at < clip.length ? (float)at : 0f;
            }
        }

        double Elapsed() => position + (paused ? 0f : (Time.unscaledTime - since) * Math.Abs(pitch));

        public void Play()
        {
            if (clip == null) return;
            started = true;
            paused = false;
            position = 0;
            since = Time.unscaledTime;
        }

        public void Stop() { started = paused = false; position = 0; }

        public void Pause()
        {
            if (!started || paused) return;
            position = Elapsed();
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            since = Time.unscaledTime;
        }

        // A one-off sound at a point: nothing is heard and no state is kept.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
