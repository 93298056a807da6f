/*
 * Builds render-only water streams and landing splashes under a given model transform when
 * Configure is called. Configure loads a shader and makes two materials. For each tier and spill,
 * and for the top spout, it works out start, control and end points. It then calls Stream, which
 * builds a tapered tube mesh along a quadratic Bezier curve, and Splash, which adds a looping
 * particle emitter at the end point. Everything hangs under one container whose active state
 * follows the component's enabled flag, and OnDestroy frees that container, the generated meshes
 * and both materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    // Visibly flowing water for the fountain: thin tapered streams over each rim and from the
    // top spout, with a small splash where each one lands. Render-only: no collider and no
    // physics feedback.
    public sealed class FountainFlowEffects : MonoBehaviour
    {
        /// <summary>
        /// Every mesh Stream creates is kept so OnDestroy can destroy it explicitly, since runtime
        /// meshes are assets and outlive their GameObjects.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Null until Configure succeeds; it is the already-configured guard and the null check
        /// used by OnEnable, OnDisable and OnDestroy.
        /// </summary>
        private GameObject effects;
        private Material streamMaterial;
        private Material dropletMaterial;

        public void Configure(Transform model)
        {
            // A second call after success does nothing, so streams are never duplicated; if the
            // shader was missing, effects stays null and a later call tries again.
            if (effects != null) return;
            var flowShader = Resources.Load<Shader>("FountainFlow");
            if (flowShader == null)
            {
                Debug.LogWarning("Fountain flow shader is missing.", this);
                return;
            }
            streamMaterial = new Material(flowShader);
            dropletMaterial = new Material(flowShader);
            // Both materials share one shader; the particle material differs only by _Droplet set
            // to 1.
            dropletMaterial.SetFloat("_Droplet", 1f);

            effects = new GameObject("Flowing effects - disable FountainFlowEffects to remove");
            effects.transform.SetParent(model, false);
            // Matches the current enabled state, so a component disabled before Configure shows
            // nothing; later changes go through OnEnable and OnDisable.
            effects.SetActive(enabled);

            // Spills stagger 120deg with a per-tier twist.
            var rim = new[] { 0.451f, 0.705f, 0.89f };
            // Indexed by tier: rim is the start height, center the start radius, reveal the
            // landing height; tier 0 starts at radius 0.264, height 0.451, and lands at radius
            // 0.294, height 0.142.
            var center = new[] { 0.264f, 0.18f, 0.13f };
            var reveal = new[] { 0.142f, 0.447f, 0.693f };
            for (int tier = 0; tier < 3; tier++)
            {
                for (int spill = 0; spill < 3; spill++)
                {
                    // Three spills 2π/3 apart, turned 0.7 rad more per tier; tier 1, spill 2 gives
                    // 4π/3 + 0.7 ≈ 4.89 rad.
                    float angle = spill * Mathf.PI * 2f / 3f + tier * 0.7f;
                    var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    var start = outward * center[tier] + Vector3.up * rim[tier];
                    var end = outward * (center[tier] + 0.03f) + Vector3.up * reveal[tier];
                    // The control point sits 0.04 further out and 0.012 higher than the start, so
                    // the stream arcs over the rim before dropping.
                    Stream($"Tier {tier + 1} spill {spill + 1}", start,
                        start + outward * 0.04f + Vector3.up * 0.012f, end,
                        0.004f);
                    Splash(end);
                }
            }
            // Two streams from the top spout falling onto the upper bowl.
            for (int stream = 0; stream < 2; stream++)
            {
                // The two streams mirror each other in x (±0.067) and both land at height 0.88.
                Vector3 start = new Vector3(0f, 0.995f, 0f), end = new Vector3(stream == 0 ? 0.067f : -0.067f, 0.88f, 0.015f);
                // The control height 1.075 is above the 0.995 spout, so the water rises before
                // falling; its x is 40% of the landing x.
                Stream($"Top bubbling spout {stream + 1}", start, new Vector3(end.x * 0.4f, 1.075f, 0f), end, 0.003f);
                Splash(end);
            }
        }

        private void Stream(string title, Vector3 start, Vector3 control, Vector3 end, float width)
        {
            // Segments is the triangle index count: 20 rings of gaps × 6 sides × 6 indices = 720.
            const int Rings = 20, Sides = 6, Segments = Rings * Sides * 6;
            // 21 rings of 6 vertices = 126 vertices, since ring 20 closes the end.
            var vertices = new Vector3[(Rings + 1) * Sides];
            var uv = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var triangles = new int[Segments];
            for (int ring = 0; ring <= Rings; ring++)
            {
                float t = ring / (float)Rings;
                // Quadratic Bezier position at t.
                Vector3 point = (1f - t) * (1f - t) * start + 2f * (1f - t) * t * control + t * t * end;
                // Proportional to the curve's derivative; only its direction is used.
                Vector3 tangent = ((1f - t) * (control - start) + t * (end - control)).normalized;
                // The cross-section frame is rebuilt each ring from world forward rather than
                // carried along the curve.
                Vector3 side = Vector3.Cross(tangent, Vector3.forward).normalized;
                Vector3 up = Vector3.Cross(side, tangent).normalized;
                for (int edge = 0; edge < Sides; edge++)
                {
                    int index = ring * Sides + edge;
                    // The radius shrinks linearly to 70% at the end, e.g. width 0.004 tapers to
                    // 0.0028.
                    float angle = edge * Mathf.PI * 2f / Sides;
                    // Thinner toward the end, so the streams taper visibly.
                    vertices[index] = point + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * width * (1f - 0.3f * t);
                    uv[index] = new Vector2(edge / (float)Sides, t);
                    colors[index] = Color.white;
                    // The last ring only supplies vertices; there is no ring after it to join.
                    if (ring == Rings) continue;
                    // The modulo joins edge 5 back to edge 0, closing the tube.
                    int next = ring * Sides + (edge + 1) % Sides;
                    // Six index slots per quad; the last quad (ring 19, edge 5) starts at 714,
                    // filling the 720 slots exactly.
                    int t0 = (ring * Sides + edge) * 6;
                    triangles[t0] = index; triangles[t0 + 1] = next; triangles[t0 + 2] = index + Sides;
                    triangles[t0 + 3] = next; triangles[t0 + 4] = next + Sides; triangles[t0 + 5] = index + Sides;
                }
            }
            var mesh = new Mesh { name = title, vertices = vertices, uv = uv, colors = colors, triangles = triangles };
            mesh.RecalculateBounds(); // v runs along the full path
            meshes.Add(mesh);
            var child = new GameObject(title);
            child.transform.SetParent(effects.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var meshRenderer = child.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = streamMaterial;
            // Thin streams cast no shadows.
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Splash(Vector3 position)
        {
            // One small looping emitter per landing point.
            var child = new GameObject("Small landing splash");
            child.transform.SetParent(effects.transform, false);
            child.transform.localPosition = position;
            // Turn the cone's +Z burst direction upward.
            child.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var system = child.AddComponent<ParticleSystem>();
            // Stopped and cleared so emission starts only with the final settings, once Play runs
            // at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.30f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.070f, 0.130f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.003f, 0.008f);
            main.startColor = new Color(0.82f, 0.93f, 1f, 0.75f);
            main.gravityModifier = 0.10f;
            // At 18 per second with lifetimes up to 0.3 s, about 5 particles live at once, well
            // under this cap.
            main.maxParticles = 12;
            // Hierarchy scaling and local space make splashes scale and move with the model.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = system.emission;
            emission.rateOverTime = 18f;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 42f;
            shape.radius = 0.009f;
            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var fade = new Gradient();
            // Alpha rises to full over the first 15% of a particle's life, then fades to zero.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = fade;
            var render = child.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = dropletMaterial;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            system.Play();
        }

        private void OnEnable() { if (effects != null) effects.SetActive(true); }

        private void OnDisable() { if (effects != null) effects.SetActive(false); }

        /// <summary>
        /// Container first, then the meshes and materials it used, which would otherwise stay
        /// allocated.
        /// </summary>
        private void OnDestroy()
        {
            if (effects != null) Destroy(effects);
            foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
            if (streamMaterial != null) Destroy(streamMaterial);
            if (dropletMaterial != null) Destroy(dropletMaterial);
        }
    }
}
