// Unity stand-in: the scriptable render pipeline (UnityEngine.Rendering) and URP's assets and components (UnityEngine.Rendering.Universal). They hold settings; command buffers only clear.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, BlendWeight = 12, BlendIndices = 13 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public override string ToString() => "(attr=" + attribute + ")";
    }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CullMode { Off = 0, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4, GreaterEqual = 7 }
    public enum GPUResidentDrawerMode { Disabled = 0 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
        internal static void RaiseEnd(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public abstract class RenderPipeline
    {
        // Renders the camera once into the request's destination, when it names one.
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            RenderTexture destination = (data as Universal.UniversalRenderPipeline.SingleCameraRequest)?.destination;
            RenderTexture previous = camera.targetTexture;
            if (destination != null) camera.targetTexture = destination;
            try { RenderHost.RenderCamera(camera); }
            finally { camera.targetTexture = previous; }
        }
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;

        // The project's graphics settings name a URP asset, as the game's build does.
        public static RenderPipelineAsset defaultRenderPipeline =>
            pipeline != null ? pipeline : pipeline = new Universal.UniversalRenderPipelineAsset { name = "UniversalRenderPipelineAsset" };
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    // Records commands; executing one clears its render target, and mesh draws draw nothing.
    public class CommandBuffer
    {
        readonly List<Action> commands = new List<Action>();
        RenderTexture target;

        public string name { get; set; } = "";

        public void Clear() => commands.Clear();
        /// <summary>
        /// Release only empties the command list, so the buffer can still be filled and run
        /// afterwards; Unity's Release frees the native buffer.
        /// </summary>
        public void Release() => commands.Clear();
        public void SetRenderTarget(RenderTexture rt) => commands.Add(() => target = rt);
        /// <summary>
        /// The viewport and both matrices are ignored here and nothing is recorded, whereas Unity's
        /// CommandBuffer records them so that later draws in the same buffer use them.
        /// </summary>
        public void SetViewport(Rect pixelRect) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            // Only the colour clear is recorded: clearDepth and depth are ignored, while Unity's
            // ClearRenderTarget also clears the depth buffer when asked. A target set before this
            // call applies, and without one the clear falls back to whatever texture is active
            // when the buffer runs.
            if (clearColor) commands.Add(() => { RenderTexture rt = target ?? RenderTexture.active; if (rt != null) { rt.Create(); rt.Clear(backgroundColor); } });
        }

        internal void Execute()
        {
            target = null;
            foreach (Action command in commands) command();
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool requiresDepthTexture
        {
            get => requiresDepthOption == CameraOverrideOption.On;
            set => requiresDepthOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off;
        }
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added on first use as URP does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public Vector2 lightCookieSize { get; set; } = new Vector2(1f, 1f);
        public Vector2 lightCookieOffset { get; set; }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Private fields that the game reads and writes by reflection, named as in URP.
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];
        bool m_MainLightShadowsSupported = true;
        bool m_AdditionalLightShadowsSupported = true;
        bool m_SoftShadowsSupported = true;

        public float renderScale { get; set; } = 1f;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public bool useSRPBatcher { get; set; } = true;
        public GPUResidentDrawerMode gpuResidentDrawerMode { get; set; }
        public bool supportsMainLightShadows => m_MainLightShadowsSupported;
        public bool supportsAdditionalLightShadows => m_AdditionalLightShadowsSupported;
        public bool supportsSoftShadows => m_SoftShadowsSupported;
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        bool m_Active = true;
        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();
        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;
        /// <summary>
        /// An empty body in this stub, whereas URP's SetDirty marks the renderer data so that its
        /// renderer is rebuilt with the changed features.
        /// </summary>
        public void SetDirty() { }
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
