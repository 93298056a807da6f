// Unity stand-in: Graphics, GL, lights and the global render and quality settings. They keep their settings; blits and clears change pixels, nothing else is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class Light : Behaviour
    {
        internal Light() { }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public Texture cookie { get; set; }
    }

    public static class Graphics
    {
        // Copies the source's pixels into dest, nearest texel; a material's shader is not run. dest becomes active.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1f, 1f), Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            dest.Create();
            if (source != null)
                for (int y = 0; y < dest.m_Height; y++)
                    for (int x = 0; x < dest.m_Width; x++)
                        dest.pixels[y * dest.m_Width + x] = source.Sample((x + 0.5f) / dest.m_Width * scale.x + offset.x, (y + 0.5f) / dest.m_Height * scale.y + offset.y);
            RenderTexture.active = dest;
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
    }

    public static class GL
    {
        // Clears the active render texture's colour; there is no depth buffer.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Clear(backgroundColor);
        }

        // OpenGL-style projection to Direct3D's (the player's device): depth 0..1, reversed when the
        // device reverses Z, and y flipped when rendering into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            float sign = SystemInfo.usesReversedZBuffer ? -0.5f : 0.5f;
            for (int c = 0; c < 4; c++)
            {
                m[2 + c * 4] = sign * proj[2 + c * 4] + 0.5f * proj[3 + c * 4];
                if (renderIntoTexture) m[1 + c * 4] = -proj[1 + c * 4];
            }
            return m;
        }
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 2f;
        public static int vSyncCount { get; set; } = 1;
    }

    // Unity's scene defaults; ambientLight and ambientSkyColor are one setting, as in Unity.
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // No GPU reports timings here, so none are ever available.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    // Gizmos draw only in the editor; these keep the colour and matrix.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
