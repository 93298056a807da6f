/*
 * Drives a vampire NPC's change between its human body and a bat, the particle mist that masks the
 * swap, and a two-clip walk blend. Initialize builds the bat and mist children and must run before
 * Sample, Present or Hide. Sample takes a form value, swaps the bodies and poses the mist to
 * match. NpcVampireMist places a fixed set of smoke and sparkle particles by hand rather than
 * emitting them, and GatherAt followed by DisperseAt plays it as a cloud that forms in one place
 * and clears in another. NpcWalkCycle steps two paused walk clips by an explicit phase so stride
 * matches ground speed.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
namespace Veldador.Game
{
    public sealed class NpcVampireForm : MonoBehaviour
    {
        GameObject human;
        Transform flight;
        WildlifeMotion motion;
        Vector3 humanScale, batScale;
        float hoverHeight;
        NpcVampireMist mist;
        public float Form { get; private set; }
        public Vector3 Head => flight.position + Vector3.up * 0.45f;
        public GameObject Bat => motion.Visual;

        public void Initialize(GameObject humanBody, Vector3 authoredScale)
        {
            human = humanBody; humanScale = human.transform.localScale;
            flight = new GameObject("Vampire bat form").transform; flight.SetParent(transform, false);
            flight.localScale = batScale = authoredScale;
            // The bat hovers at 1.1 times the authored height scale, for example 1.21 m for a
            // scale y of 1.1.
            hoverHeight = 1.1f * authoredScale.y; flight.localPosition = Vector3.up * hoverHeight;
            motion = flight.gameObject.AddComponent<WildlifeMotion>();
            motion.Initialize("bat", 1f, false);
            // Colliders on the bat model are turned off so the flying visual does not collide with
            // anything.
            foreach (var collider in Bat.GetComponentsInChildren<Collider>())
                collider.enabled = false;
            var mistObject = new GameObject("Vampire reveal effect"); mistObject.transform.SetParent(transform, false);
            mistObject.transform.localScale = authoredScale;
            mist = mistObject.AddComponent<NpcVampireMist>(); mist.Initialize(humanBody.layer);
            Sample(0f);
        }
        public void Sample(float value)
        {
            Form = Mathf.Clamp01(value);
            // Scales are restored on every call so both bodies show at the sizes captured in
            // Initialize.
            human.transform.localScale = humanScale; flight.localScale = batScale;
            mist.Sample(Form);
            // Swap at the effect peak, where the ground cloud and sparkles hide the silhouette exchange.
            human.SetActive(Form < 0.42f);
            // Between 0.42 and 0.58 neither body is active, and only the mist is visible.
            Bat.SetActive(Form > 0.58f);
        }
        public void Present(JObject combat, double now, bool moving, float speed)
        {
            // A dead combatant, with health 0 or less, sinks to 0.1 m; when there is no combat
            // data or no health value, the bat keeps hovering.
            float wings = (int?)combat?["health"] <= 0 ? 0.1f : hoverHeight;
            // Height moves toward its target at up to 3 units per second instead of jumping.
            flight.localPosition = Vector3.up * Mathf.MoveTowards(flight.localPosition.y, wings, Time.deltaTime * 3f);
            motion.Animate(Time.deltaTime, moving, false, speed, NpcCombatPose.WolfMode(combat, now, moving));
        }
        public void Hide()
        {
            human.SetActive(false); Bat.SetActive(false); mist.Clear();
        }
        void OnDestroy()
        {
            // Destroy cannot be used outside play mode, so editor teardown uses DestroyImmediate.
            if (mist != null) { if (Application.isPlaying) Destroy(mist.gameObject); else DestroyImmediate(mist.gameObject); }
            if (flight != null) { if (Application.isPlaying) Destroy(flight.gameObject); else DestroyImmediate(flight.gameObject); }
        }
    }

    public sealed class NpcVampireMist : MonoBehaviour
    {
        readonly ParticleSystem.Particle[] clouds = new ParticleSystem.Particle[16];
        readonly ParticleSystem.Particle[] glints = new ParticleSystem.Particle[6];
        ParticleSystem smoke, sparks;
        Material smokeMaterial, sparkMaterial;
        /// <summary>
        /// Records whether the systems hold particles, so Clear does no work when they are already
        /// empty.
        /// </summary>
        bool populated;

        /// <summary>
        /// Builds a free-standing mist under keeper and fades it from 0.1 to its 0.5 peak over 0.28
        /// s of unscaled time, one step per frame. It returns null if the keeper is destroyed or
        /// deactivated, the mist is destroyed, or setup throws. In those cases the finally block
        /// destroys the object; a returned mist belongs to the caller.
        /// </summary>
        public static async Task<NpcVampireMist> GatherAt(Transform keeper)
        {
            var root = new GameObject("Bell Roads crossing mist");
            bool handedOff = false;
            try
            {
                root.transform.SetParent(keeper, false);
                var mist = root.AddComponent<NpcVampireMist>();
                mist.Initialize(keeper.gameObject.layer);
                float start = Time.unscaledTime;
                do
                {
                    mist.Sample(Mathf.Lerp(0.1f, 0.5f, (Time.unscaledTime - start) / 0.28f));
                    await Awaitable.NextFrameAsync();
                    if (mist == null || keeper == null || !keeper.gameObject.activeInHierarchy) return null;
                } while (Time.unscaledTime - start < 0.28f);
                mist.Sample(0.5f);
                handedOff = true;
                return mist;
            }
            catch (Exception error)
            {
                Debug.LogWarning("Bell Roads mist unavailable: " + error.Message);
                return null;
            }
            finally
            {
                if (root && !handedOff) UnityEngine.Object.Destroy(root);
            }
        }
        public void DisperseAt(Vector3 arrival)
        {
            // Detaching keeps the mist's world pose and lets it outlive the keeper, and the
            // coroutine runs on the mist itself.
            transform.SetParent(null, true);
            transform.position = arrival;
            StartCoroutine(Disperse());
        }
        IEnumerator Disperse()
        {
            float start = Time.unscaledTime;
            while (Time.unscaledTime - start < 0.5f)
            {
                // Fades from the peak toward 1, where opacity is zero, over 0.5 s, then destroys
                // the mist's own object so the caller has nothing to clean up.
                Sample(Mathf.Lerp(0.5f, 1f, (Time.unscaledTime - start) / 0.5f));
                yield return null;
            }
            UnityEngine.Object.Destroy(gameObject);
        }
        public void Initialize(int layer)
        {
            smoke = Create("Reveal mist", "CookingSmoke", clouds.Length, layer, out smokeMaterial);
            sparks = Create("Reveal sparkles", "GatherSpark", glints.Length, layer, out sparkMaterial);
        }
        ParticleSystem Create(string name, string shaderName, int count, int layer, out Material material)
        {
            var shader = Resources.Load<Shader>(shaderName);
            // A missing shader throws here; GatherAt turns that into a warning and null.
            if (shader == null) throw new InvalidOperationException("Missing vampire effect shader: " + shaderName);
            var anchor = new GameObject(name) { layer = layer }; anchor.transform.SetParent(transform, false);
            var particles = anchor.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.playOnAwake = false; main.loop = false; main.maxParticles = count;
            // Local simulation with hierarchy scaling makes the effect follow its parent and scale
            // with it, such as the authored scale set by NpcVampireForm.
            main.simulationSpace = ParticleSystemSimulationSpace.Local; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // With emission and shape off and the system played then paused, particles come only
            // from SetParticles and stay exactly where Fill puts them.
            var emission = particles.emission; emission.enabled = false;
            var shape = particles.shape; shape.enabled = false;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            material = new Material(shader); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.maxParticleSize = 1f; particles.Play(); particles.Pause();
            return particles;
        }
        public void Sample(float form)
        {
            // Opacity rises from 0 at form 0 to full at 0.32, stays full to 0.68, and falls back
            // to 0 at 1; for example, form 0.16 gives SmoothStep of 0.5, which is 0.5.
            float opacity = Mathf.SmoothStep(0f, 1f, Mathf.Min(form, 1f - form) / 0.32f);
            if (opacity <= 0f) { Clear(); return; }
            Fill(clouds, false, form, opacity); Fill(glints, true, form, opacity);
            smoke.SetParticles(clouds, clouds.Length); sparks.SetParticles(glints, glints.Length);
            populated = true;
        }
        static void Fill(ParticleSystem.Particle[] particles, bool spark, float form, float opacity)
        {
            for (int i = 0; i < particles.Length; i++)
            {
                // Placement is deterministic: each index steps 2.4 radians around a circle, and
                // form adds 5 radians per unit so the cloud swirls as the change runs. For cloud
                // index 5, radius is 0.38, height 0.18 + 5 × 0.23 = 1.33, and size 1.82.
                float angle = i * 2.4f + form * 5f, radius = spark ? 0.65f : 0.18f + i % 3 * 0.1f;
                particles[i] = new ParticleSystem.Particle {
                    position = new Vector3(Mathf.Cos(angle) * radius, 0.18f + i % 8 * 0.23f, Mathf.Sin(angle) * radius),
                    startSize = spark ? 0.12f : 1.7f + i % 4 * 0.12f,
                    startColor = spark ? new Color(0.79f, 0.86f, 0.91f, opacity) : new Color(0.145f, 0.137f, 0.188f, opacity * 0.96f),
                    startLifetime = 1f, remainingLifetime = 1f, randomSeed = (uint)(i + 1) };
            }
        }
        public void Clear()
        {
            if (!populated) return;
            // The null checks cover systems that were never created or are already destroyed.
            if (smoke != null) smoke.Clear(); if (sparks != null) sparks.Clear();
            populated = false;
        }
        void OnDisable() => Clear();
        void OnDestroy()
        {
            foreach (var material in new[] { smokeMaterial, sparkMaterial })
                if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
        }
    }

    public sealed class NpcWalkCycle
    {
        public const float ShortStrideRatio = 0.25f;
        readonly AnimationClipPlayable shortWalk, fullWalk;
        readonly float duration, fullStride, minimumStride;
        public AnimationMixerPlayable Output { get; }
        public float Rate { get; private set; }
        public float LongWeight { get; private set; }
        public float Phase { get; private set; }
        /// <summary>
        /// With fullStride 1.6, speed 0.2 gives stride 0.4 and cadence 0.5, speed 1 gives stride 1
        /// and cadence 1, and speed 3 caps stride at 1.6 with cadence 1.875.
        /// </summary>
        public static float Stride(float speed, float fullStride) => Mathf.Clamp(Mathf.Max(0f, speed), fullStride * NpcWalkCycle.ShortStrideRatio, fullStride);
        public static float Cadence(float speed, float fullStride) => Mathf.Max(0f, speed) / Mathf.Max(0.01f, Stride(speed, fullStride));
        public NpcWalkCycle(PlayableGraph graph, AnimationClip full, AnimationClip shorter, float stride)
        {
            // Both clips share one phase in seconds, so their lengths must agree within 0.01 s.
            if (full == null || shorter == null || Mathf.Abs(full.length - shorter.length) > 0.01f)
                throw new InvalidOperationException("Missing or mismatched NPC short walk clip.");
            // When the same clip is passed twice, minimumStride 1 makes Rate equal to speed
            // divided by fullStride at any lower speed.
            fullStride = stride; duration = full.length; minimumStride = full == shorter ? 1f : NpcWalkCycle.ShortStrideRatio;
            Output = AnimationMixerPlayable.Create(graph, 2);
            shortWalk = AnimationClipPlayable.Create(graph, shorter);
            fullWalk = AnimationClipPlayable.Create(graph, full);
            shortWalk.SetApplyFootIK(false); fullWalk.SetApplyFootIK(false);
            // The clips never advance by themselves; Sample sets their time so both stay on one
            // phase.
            shortWalk.SetSpeed(0d); fullWalk.SetSpeed(0d);
            graph.Connect(shortWalk, 0, Output, 0);
            graph.Connect(fullWalk, 0, Output, 1);
            Sample(0f, 0f);
        }
        public void Advance(float deltaTime, float speed)
        {
            Sample(Phase + Mathf.Max(0f, deltaTime) * Mathf.Max(0f, speed) / Mathf.Max(0.01f, Mathf.Clamp(speed, fullStride * minimumStride, fullStride)), speed);
        }
        public void Sample(float phase, float speed)
        {
            // Phase wraps at the clip length, so 1.3 s into a 1.2 s clip becomes 0.1 s.
            Phase = phase % Mathf.Max(0.001f, duration);
            Rate = Mathf.Max(0f, speed) / Mathf.Max(0.01f, Mathf.Clamp(speed, fullStride * minimumStride, fullStride));
            // The blend follows stride length: with fullStride 1.6, speed 1 gives stride 1 and
            // LongWeight (1 − 0.4) / 1.2 = 0.5.
            LongWeight = Mathf.InverseLerp(fullStride * NpcWalkCycle.ShortStrideRatio, fullStride, Stride(speed, fullStride));
            Output.SetInputWeight(0, 1f - LongWeight); Output.SetInputWeight(1, LongWeight);
            shortWalk.SetTime(Phase); fullWalk.SetTime(Phase);
        }
    }
}
