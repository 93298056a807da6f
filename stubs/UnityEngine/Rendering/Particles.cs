// Unity stand-in: ParticleSystem with its modules, curves and gradients. Modules hold settings; particles are a plain list that nothing simulates or draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemStopAction { None = 0, Destroy = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { High = 0 }

    [Serializable]
    public struct GradientColorKey
    {
        internal Color color;
        internal float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// The keys are only stored, and nothing here reads them back or evaluates them. Unlike
        /// Unity, which allows at most eight colour keys and eight alpha keys, no limit is set on
        /// how many there are.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class MainState
        {
            internal bool loop = true, playOnAwake = true, startSize3D, useUnscaledTime;
            internal float duration = 5f;
            internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, gravityModifier = 0f;
            internal MinMaxGradient startColor = Color.white;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemCullingMode cullingMode;
            internal ParticleSystemStopAction stopAction;
        }

        [Serializable]
        internal sealed class ModuleState
        {
            internal bool enabled;
            internal MinMaxCurve rateOverTime = 10f, curve = 1f, y, lifetimeLoss, colliderForce;
            internal MinMaxGradient color = Color.white;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float radius = 1f, angle = 25f;
            internal Vector3 rotation, scale = Vector3.one;
            internal ParticleSystemCollisionType type;
            internal ParticleSystemCollisionMode mode;
            internal ParticleSystemCollisionQuality quality;
            internal LayerMask collidesWith;
            internal bool enableDynamicColliders = true, sendCollisionMessages;
            internal int maxCollisionShapes = 256;
        }

        MainState mainState = new MainState();
        ModuleState emissionState = new ModuleState { enabled = true };
        ModuleState shapeState = new ModuleState { enabled = true };
        ModuleState collisionState = new ModuleState();
        ModuleState colorState = new ModuleState();
        ModuleState sizeState = new ModuleState();
        ModuleState velocityState = new ModuleState();
        List<Particle> particles = new List<Particle>();
        // A new system plays at once when playOnAwake is set, as in Unity.
        bool playing = true, emittingNow = true, paused;

        internal ParticleSystem() { }

        public MainModule main => new MainModule(mainState);
        public EmissionModule emission => new EmissionModule(emissionState);
        public ShapeModule shape => new ShapeModule(shapeState);
        public CollisionModule collision => new CollisionModule(collisionState);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(colorState);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(sizeState);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(velocityState);

        public bool isPlaying => playing && !paused;
        public bool isEmitting => playing && emittingNow && !paused;
        public int particleCount => particles.Count;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() { foreach (ParticleSystem s in Systems(true)) { s.playing = true; s.emittingNow = true; s.paused = false; } }
        public void Pause() { foreach (ParticleSystem s in Systems(true)) s.paused = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.emittingNow = false;
                s.paused = false;
                // Without simulation, stopping with particles still alive leaves them alive but not playing.
                s.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            }
        }
        public void Clear() { foreach (ParticleSystem s in Systems(true)) s.particles.Clear(); }

        // Adds particles up to maxParticles, filling what the parameters leave unset from the main module.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < mainState.maxParticles; i++)
            {
                // Each unset value takes the single top value from the main module: the max of a
                // two-constant range, or the multiplier of a curve. Unity instead picks a random
                // value in the range or samples the curve. A start colour set as a gradient comes
                // out white.
                float lifetime = emitParams.startLifetimeSet ? emitParams.startLifetime : mainState.startLifetime.constantMax;
                // The position is used as given, and it is zero when unset. Velocity and
                // startSize3D are never read. Unity places an unset position by the shape module
                // and applies the given velocity and 3D size.
                particles.Add(new Particle
                {
                    position = emitParams.position,
                    startSize = emitParams.startSizeSet ? emitParams.startSize : mainState.startSize.constantMax,
                    startColor = emitParams.startColorSet ? emitParams.startColor : (Color32)mainState.startColor.color,
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                });
            }
        }

        public void SetParticles(Particle[] particles, int size)
        {
            this.particles = particles.Take(Math.Min(size, mainState.maxParticles)).ToList();
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
        }

        // Each value records whether it was set, so unset ones come from the main module as in Unity.
        public struct EmitParams
        {
            Vector3 m_Position, m_Velocity, m_StartSize3D;
            float m_StartSize, m_StartLifetime;
            Color32 m_StartColor;
            internal bool startSizeSet, startLifetimeSet, startColorSet;

            public Vector3 position { get => m_Position; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
            public float startSize { get => m_StartSize; set { m_StartSize = value; startSizeSet = true; } }
            public Vector3 startSize3D { get => m_StartSize3D; set => m_StartSize3D = value; }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; startLifetimeSet = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; startColorSet = true; } }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_Curve;

            MinMaxCurve(float constant) { m_Min = m_Max = constant; m_Multiplier = 1f; m_Curve = null; }
            public MinMaxCurve(float min, float max) { m_Min = min; m_Max = max; m_Multiplier = 1f; m_Curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Min = m_Max = 0f; m_Multiplier = multiplier; m_Curve = curve; }

            internal float constantMax => m_Curve != null ? m_Multiplier : m_Max;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Color m_Color;
            Gradient m_Gradient;

            MinMaxGradient(Color color) { m_Color = color; m_Gradient = null; }
            MinMaxGradient(Gradient gradient) { m_Color = Color.white; m_Gradient = gradient; }

            internal Color color => m_Color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly MainState s;
            internal MainModule(MainState state) { s = state; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            /// <summary>
            /// The value is only stored, and nothing here acts on it. With Destroy, Unity removes
            /// the GameObject once the system has stopped and its particles are gone.
            /// </summary>
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ModuleState s;
            internal EmissionModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ModuleState s;
            internal ShapeModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }

        public struct CollisionModule
        {
            readonly ModuleState s;
            internal CollisionModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public ParticleSystemCollisionType type { get => s.type; set => s.type = value; }
            public ParticleSystemCollisionMode mode { get => s.mode; set => s.mode = value; }
            public ParticleSystemCollisionQuality quality { get => s.quality; set => s.quality = value; }
            public LayerMask collidesWith { get => s.collidesWith; set => s.collidesWith = value; }
            public bool enableDynamicColliders { get => s.enableDynamicColliders; set => s.enableDynamicColliders = value; }
            public int maxCollisionShapes { get => s.maxCollisionShapes; set => s.maxCollisionShapes = value; }
            public MinMaxCurve lifetimeLoss { get => s.lifetimeLoss; set => s.lifetimeLoss = value; }
            public MinMaxCurve colliderForce { get => s.colliderForce; set => s.colliderForce = value; }
            public bool sendCollisionMessages { get => s.sendCollisionMessages; set => s.sendCollisionMessages = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ModuleState s;
            internal ColorOverLifetimeModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ModuleState s;
            internal SizeOverLifetimeModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve size { get => s.curve; set => s.curve = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ModuleState s;
            internal VelocityOverLifetimeModule(ModuleState state) { s = state; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
        }
    }
}
