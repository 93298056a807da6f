/*
 * Spawns one-shot particle bursts at a gathering spot: a smoke puff on contact and gold sparkles
 * on confirmation. Each call creates its own GameObject with a new Material built from a shader in
 * Resources. The particle system destroys the object when it finishes, and OnDestroy releases the
 * material. Emission is turned off and particles are emitted by hand in a ring.
 */
using UnityEngine;

namespace Veldador.Game
{
    public sealed class GatherPickupEffect : MonoBehaviour
    {
        Material material;

        /// <summary>
        /// Plays the puff and the sparkles together at the same spot.
        /// </summary>
        public static void PlayContact(Vector3 position)
        {
            Play(position, false);
            Play(position, true);
        }

        public static void Play(Vector3 position, bool confirmed)
        {
            var shader = Resources.Load<Shader>(confirmed ? "GatherSpark" : "CookingSmoke");
            // When the shader is missing, an error is logged and no object is created.
            if (shader == null) { Debug.LogError("Missing gathering effect shader."); return; }
            var root = new GameObject(confirmed ? "Gathered item sparkles" : "Gather contact puff");
            root.transform.position = position + Vector3.up * .18f;
            var effect = root.AddComponent<GatherPickupEffect>();
            effect.material = new Material(shader);
            var system = root.AddComponent<ParticleSystem>();
            // Stopped before configuring, because Unity rejects changing duration while a system
            // is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // Unscaled time keeps the effect moving when the time scale is zero.
            main.loop = false; main.duration = 1; main.playOnAwake = false;
            main.startLifetime = .85f; main.startSpeed = 0;
            main.maxParticles = 16; main.useUnscaledTime = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var size = system.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1,
                AnimationCurve.Linear(0, confirmed ? 1f : .5f, 1, confirmed ? 0f : 1.8f));
            var color = system.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .12f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var rendering = root.GetComponent<ParticleSystemRenderer>();
            rendering.sharedMaterial = effect.material;
            rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendering.receiveShadows = false;
            rendering.renderMode = ParticleSystemRenderMode.Billboard;
            system.Play();
            // Particles are spaced evenly around a circle; the 7 puffs sit about 51.4 degrees
            // apart.
            int count = confirmed ? 12 : 7;
            for (int index = 0; index < count; index++)
            {
                float angle = index * Mathf.PI * 2f / count;
                var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                system.Emit(new ParticleSystem.EmitParams
                {
                    position = root.transform.position + direction * Random.Range(.04f, .18f),
                    velocity = direction * Random.Range(.15f, .4f) + Vector3.up * Random.Range(.25f, .65f),
                    startLifetime = Random.Range(.55f, .9f),
                    startSize = confirmed ? Random.Range(.12f, .22f) : Random.Range(.25f, .45f),
                    startColor = confirmed ? new Color(1f, .83f, .42f, 1f) : new Color(.8f, .76f, .65f, .36f)
                }, 1);
            }
        }

        void OnDestroy() { if (material != null) Destroy(material); }
    }
}
