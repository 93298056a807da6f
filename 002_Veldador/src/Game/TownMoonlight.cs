using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Veldador.Game {
    // Lets moonlight continue a lit torch instead of turning into the dark
    // vignette's hole: at night a directional cookie brightens a disc around
    // the hero, and shader globals carry the hero's position and the haze.
    // The cookie texture is regenerated only when its gain level changes.
    internal sealed class TownMoonlight {
        private const int Resolution = 64;
        /// <summary>
        /// The glow is full out to 20 units and fades out by 25, inside the 30-unit clear radius;
        /// the 52-unit texture covers the whole fade.
        /// </summary>
        private const float Width = 52, FullRadius = 20, OuterRadius = ClearRadius - 5;
        internal const float ClearRadius = 30;
        private UnityEngine.Vector4 walk, haze;
        private UnityEngine.Light sun;
        private UniversalAdditionalLightData data;
        private UnityEngine.Camera view;
        private Texture2D mask;
        private Color[] pixels;
        private float[] weights;
        private Vector2 savedSize, savedOffset;
        private bool listening, applied, projectMoon;
        internal static float NightWeight(float day) { return Mathf.SmoothStep(0, 1, Mathf.Clamp01((1 - day) * 1.25f)); }
        // Packs the scene's original fog range with the clear radius for the
        // night haze.
        internal void SetOriginalFog(float start, float end) {
            haze = new UnityEngine.Vector4(
                end,
                1 / Mathf.Max(1, end - start),
                ClearRadius,
                40f);
        }
        internal void Bind(Light light) {
            sun = light;
            // Binds only a light that has no cookie of its own, so this never overwrites an
            // authored cookie.
            if (sun.cookie == null) sun.TryGetComponent(out data);
            if (data == null) return;
            // Kept so Suspend can restore the cookie placement this class changes.
            savedSize = data.lightCookieSize;
            savedOffset = data.lightCookieOffset;
        }
        internal void Update(UnityEngine.Camera camera, UnityEngine.Vector3 feet, float day, float direct) {
            if (!camera || day >= 1f) { Suspend(); return; }
            float darkness = 1 - day;
            // The gain rises with the cube of darkness and falls as direct light gets stronger,
            // e.g. full darkness with direct 1 gives 15; direct is floored at 0.1.
            int next = Mathf.RoundToInt(15.36f * darkness * darkness * darkness / Mathf.Max(0.1f, direct));
            walk = new UnityEngine.Vector4(feet.x, feet.y, feet.z, NightWeight(day));
            view = camera;
            if (!listening) {
                RenderPipelineManager.beginCameraRendering += Begin;
                RenderPipelineManager.endCameraRendering += End;
                listening = true;
            }
            // A zero gain skips the cookie entirely; the camera hooks stay registered so the walk
            // and haze globals still apply.
            projectMoon = data && next > 0;
            if (!projectMoon) return;
            if (level != next) SetGain(next);
            // Centre the cookie on the hero's feet in light space and size it
            // to the footprint, foreshortened by the light's pitch, with the
            // light's scale divided out.
            Transform light = sun.transform;
            var point = (UnityEngine.Vector2)light.InverseTransformPoint(feet);
            var lit = light.lossyScale;
            // The height is scaled by the vertical part of the light's forward, so the square disc
            // on the ground is foreshortened in light space.
            var size = new UnityEngine.Vector2(Width / Mathf.Abs(lit.x), Width * Mathf.Abs(light.forward.y) / Mathf.Abs(lit.y));
            // Writes only on change, to avoid dirtying the light data every frame.
            if (!data.lightCookieSize.Equals(size)) data.lightCookieSize = size;
            if (!data.lightCookieOffset.Equals(point)) data.lightCookieOffset = point;
        }
        private void SetGain(int next) {
            if (!mask) {
                mask = new Texture2D(Resolution, Resolution, TextureFormat.RGBAHalf, false, true) { name = "Town moonlight footprint" };
                mask.wrapMode = TextureWrapMode.Clamp; mask.filterMode = FilterMode.Bilinear; mask.hideFlags = HideFlags.HideAndDontSave;
                pixels = new Color[Resolution * Resolution]; weights = new float[pixels.Length];
                for (int i = 0; i < weights.Length; i++) {
                    float x = ((i % Resolution + 0.5f) / Resolution - 0.5f) * Width, z = ((i / Resolution + 0.5f) / Resolution - 0.5f) * Width;
                    float distance = Mathf.Sqrt(x * x + z * z);
                    weights[i] = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(FullRadius, OuterRadius, distance));
                }
            }
            // Pixels range from 1 at the rim to 1 + gain/32 at the centre, e.g. gain 15 gives
            // about 1.47; values above 1 are why the texture uses half-float format.
            for (int i = 0; i < pixels.Length; i++) { float value = 1 + next / 32f * weights[i]; pixels[i] = new Color(value, value, value, 1); }
            mask.SetPixels(pixels); mask.Apply(false, false); level = next;
        }

        private void Begin(ScriptableRenderContext context, UnityEngine.Camera camera) {
            if (camera != view) return;
            Shader.SetGlobalVector(WalkId, walk);
            Shader.SetGlobalVector(HazeId, haze);
            // The cookie is lent only for this camera's render and taken back in End, so other
            // cameras never draw it.
            if (projectMoon && sun && sun.cookie == null) sun.cookie = mask;
            applied = true;
        }

        private void End(ScriptableRenderContext context, UnityEngine.Camera camera) { if (camera == view) Detach(); }

        private void Detach() {
            if (applied) {
                Shader.SetGlobalVector(WalkId, UnityEngine.Vector4.zero);
                // Clears only the cookie this class set, leaving any other cookie in place.
                if (sun && sun.cookie == mask) sun.cookie = null;
            }
            applied = false;
        }

        // A returning inactive town leaves no stale cookie or focused haze.
        internal void Suspend() {
            // Only the first call after listening starts does anything, so Suspend is safe to call
            // repeatedly.
            if (!listening) return;
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
            listening = false; Detach();
            if (data) { data.lightCookieSize = savedSize; data.lightCookieOffset = savedOffset; }
        }

        // A stale UI Esc can arrive after the town root disabled this object;
        // inactive scene cleanup may destroy the light before that callback.
        // Releasing references here keeps either life-cycle order terminal.
        internal void Unbind() {
            Suspend();
            sun = null; data = null; view = null;
        }

        internal void Dispose() {
            Unbind();
            if (mask) Object.Destroy(mask);
        }

        /// <summary>
        /// -1 matches no real gain, so the first Update always builds the texture.
        /// </summary>
        private int level = -1;
        private static readonly int WalkId = Shader.PropertyToID("_VeldadorNightWalk");
        private static readonly int HazeId = Shader.PropertyToID("_VeldadorNightHaze");
    }
}
