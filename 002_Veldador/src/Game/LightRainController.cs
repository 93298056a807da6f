using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// Keeps the zone eligibility check, particles, ambient bed, and haze in one layer on the
    /// camera. Rain strength, intensity and haze ease towards the values of the zone or published
    /// catalog at the camera target.
    /// </summary>
    [DefaultExecutionOrder(600)]
    [RequireComponent(typeof(Camera))]
    public sealed class LightRainController : MonoBehaviour
    {
        public enum PreviewMode { Scheduled, Clear, LightRain }

        [Tooltip("Play-mode preview only. Does not change saved zone probabilities.")]
        public PreviewMode preview;
        public float Strength { get; private set; }
        /// <summary>The rain intensity currently shown, eased towards the zone's value.</summary>
        public float Intensity { get; private set; } = 0.2f;
        public float Haze { get; private set; }
        public int ParticleCount => effect?.ParticleCount ?? 0;
        public int ProbeCount => effect?.LastProbeCount ?? 0;
        public string PublicationStatus => publication?.Status ?? "Built-in weather";
        readonly ParasolShelter shelter = new ParasolShelter();
        readonly RainHazeExposure hazeExposure = new RainHazeExposure();
        Veldador.Prototype.DesktopCamera rig;
        Camera view;
        Veldador.Prototype.UnderwaterAtmosphere water;
        RainSettings settings;
        LightRainEffect effect;
        LightRainAudio audioBed;
        RainPublication publication;
        Vector3 lastPosition;
        float nextSchedule;
        float desired;
        float desiredIntensity = 0.2f;
        float desiredHaze = 0.15f;
        bool positioned;

        void OnEnable()
        {
            publication = new RainPublication();
            rig = GetComponent<Veldador.Prototype.DesktopCamera>();
            view = GetComponent<Camera>();
            water = GetComponent<Veldador.Prototype.UnderwaterAtmosphere>();
            settings = Resources.Load<RainSettings>("Weather/RainSettings");
            // Re-enabling the camera re-evaluates the rain on the next frame.
            nextSchedule = 0f;
            shelter.Invalidate();
            hazeExposure.Invalidate();
        }

        void LateUpdate()
        {
            using var profile = new GraphicsPathDiagnostics.Scope("LateUpdate/LightRain");
            // Publication receives a session only for the active entered, non-practice camera rig;
            // otherwise null.
            publication.Tick(view.isActiveAndEnabled && GameFlow.Current != null &&
                rig == GameFlow.Current.cameraRig && GameFlow.Current.Entered &&
                !GameFlow.Current.Practice ? GameFlow.Current.session : null);
            if (rig == null || rig.target == null || !view.enabled || GameFlow.BlocksWorld ||
                (water != null && water.IsUnderwater))
            { ResetEffect(); return; }

            Vector3 position = view.transform.position;
            // 400 is 20 m squared; a move further than that in one frame counts as a teleport and
            // clears the drops.
            bool jump = positioned && (position - lastPosition).sqrMagnitude > 400f;
            if (jump) ResetEffect();
            lastPosition = position; positioned = true;

            double now = TownClock.Now;
            // Re-evaluated on a short schedule, after a jump, and every frame while previewing.
            if (Time.unscaledTime >= nextSchedule || jump || preview != PreviewMode.Scheduled)
            {
                nextSchedule = Time.unscaledTime + 0.25f;
                // Strength is sampled at the target, not the camera, so rain follows where the
                // player stands.
                desired = preview == PreviewMode.LightRain ? 1f :
                    preview == PreviewMode.Clear ? 0f :
                    RainZone.Strength(gameObject.scene, rig.target.position, now, settings, publication.Catalog);
                // Appearance comes from the published catalog zone when the catalog owns this scene,
                // otherwise from the scene's zone, then the settings, then the defaults.
                bool inPublishedTown = preview == PreviewMode.Scheduled && publication.Catalog != null &&
                    publication.Catalog.OwnsScene(gameObject.scene.name);
                var catalogZone = inPublishedTown
                    ? publication.Catalog.At(gameObject.scene.name, rig.target.position) : null;
                var zone = inPublishedTown ? null : RainZone.At(gameObject.scene, rig.target.position);
                desiredIntensity = zone != null ? zone.rainIntensity :
                    settings != null ? settings.rainIntensity : 0.2f;
                desiredHaze = zone != null ? zone.rainHaze :
                    settings != null ? settings.rainHaze : 0.15f;
                // A catalog zone overrides whatever the scene or settings chose.
                if (catalogZone != null)
                {
                    desiredIntensity = catalogZone.Intensity;
                    desiredHaze = catalogZone.Haze;
                }
            }

            // A step of dt/3 covers a full 0-to-1 change in three seconds.
            Strength = Mathf.MoveTowards(Strength, desired, Time.deltaTime / 3f); // ~3 seconds
            Intensity = Mathf.MoveTowards(Intensity, Mathf.Clamp01(desiredIntensity), Time.deltaTime / 3f);
            // Haze is dropped at once while the view is covered, tested from the camera and from a
            // point raised above the player.
            bool exposedHaze = (Strength > 0f && desiredHaze > 0f) || Haze > 0f;
            bool hazeCovered = exposedHaze && hazeExposure.IsCovered(gameObject.scene, position,
                rig.target.position + Vector3.up * 2.2f, Time.unscaledTime);
            Haze = hazeCovered ? 0f
                : Mathf.MoveTowards(Haze, RainPresentation.HazeTarget(Strength, desiredHaze, false), Time.deltaTime / 3f);
            // The effect is kept until existing drops finish falling, even after strength reaches
            // zero.
            if (Strength <= 0f && (effect == null || effect.ParticleCount == 0))
            {
                effect?.Dispose(); audioBed?.Dispose(); effect = null; audioBed = null; return;
            }
            if (effect == null) { effect = new LightRainEffect(view); audioBed = new LightRainAudio(gameObject); }
            effect.Tick(position, Strength, Time.deltaTime, now, settings, preview == PreviewMode.LightRain,
                        Intensity, publication.Catalog);
            // Under shelter the ambient bed is turned down.
            bool beneath = Strength > 0f && shelter.IsCovered(rig.target, Time.unscaledTime);
            // Shelter cuts the bed to 18 percent; 0.22 is the volume when no settings asset is
            // loaded.
            audioBed.Tick(Strength * RainPresentation.AudioGain(Intensity) *
                          (settings != null ? settings.volume : 0.22f) * (beneath ? 0.18f : 1f),
                          Time.deltaTime);
        }

        void ResetEffect()
        {
            effect?.Dispose(); audioBed?.Dispose(); effect = null; audioBed = null;
            Strength = desired = 0f; Haze = 0f; hazeExposure.Invalidate();
            nextSchedule = 0f; positioned = false;
        }

        void OnDisable()
        {
            publication?.Dispose();
            // ResetEffect would also dispose these; the null checks make the second pass a no-op.
            effect?.Dispose(); audioBed?.Dispose(); effect = null; audioBed = null; ResetEffect();
        }
    }
}
