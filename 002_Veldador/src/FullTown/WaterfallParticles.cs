using UnityEngine;

namespace Veldador.FullTown
{
    /// <summary>
    /// Positions and shapes a particle system at the foot of the waterfall for either mist or
    /// splashes, and sets its emission rate from width and amount.
    /// </summary>
    public static class WaterfallParticles
    {
        public static void Apply(ParticleSystem particles, float width, float height, float amount, bool mist)
        {
            if (particles == null) return;
            particles.transform.localPosition = new Vector3(0f, -height + 0.08f, 0.3f);
            var shape = particles.shape;
            shape.scale = new Vector3(width * 0.85f, mist ? 0.65f : 0.15f, mist ? 1.1f : 0.25f);
            var emission = particles.emission;
            // The rate grows with width up to a cap and is then scaled by amount; splashes on a 3
            // m lip give min(40, 30) = 30 per second at amount 1.
            emission.rateOverTime = Mathf.Min(mist ? 16 : 40, width * (mist ? 3 : 10)) * amount;
            emission.enabled = amount > 0f;
            // An amount of zero stops emission and clears live particles. Otherwise playback
            // starts only in play mode on an active object.
            if (amount <= 0f) { particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); return; }
            if (Application.isPlaying && particles.gameObject.activeInHierarchy && !particles.isPlaying) particles.Play();
        }
    }
}
