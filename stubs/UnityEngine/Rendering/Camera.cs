// Unity stand-in: Camera with real projection maths, and the host's per-frame camera events. Nothing is drawn.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        float? aspectOverride;

        internal Camera() { }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        // The first enabled camera tagged MainCamera in the loaded scenes.
        public static Camera main => Find<Camera>(false).FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Find<Camera>(false).ToArray();
        public static int allCamerasCount => Find<Camera>(false).Count();

        // The viewport covers the whole target: the target texture, else the screen.
        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Width over height of the target unless set; setting it keeps it, as in Unity until ResetAspect.
        public float aspect
        {
            get => aspectOverride ?? (PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f);
            set => aspectOverride = value;
        }

        // Camera space is right-handed and looks down -Z (OpenGL convention); the transform's scale is ignored.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

        // OpenGL-style projection: clip-space depth runs from -1 at the near plane to 1 at the far plane.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane, a = aspect;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    float h = orthographicSize, w = h * a;
                    m.m00 = 1f / w; m.m11 = 1f / h; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                    m.m00 = cot / a; m.m11 = cot; m.m22 = (f + n) / (n - f); m.m23 = 2f * f * n / (n - f); m.m32 = -1f;
                }
                return m;
            }
        }

        // x and y in 0..1 across the viewport, z the distance in front of the camera along its view axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = Multiply(projectionMatrix, new Vector4(view.x, view.y, view.z, 1f));
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        // From the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = pos.x / PixelWidth * 2f - 1f, y = pos.y / PixelHeight * 2f - 1f;
            Matrix4x4 toWorld = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = Unproject(toWorld, new Vector4(x, y, -1f, 1f)), far = Unproject(toWorld, new Vector4(x, y, 1f, 1f));
            return new Ray(near, far - near);
        }

        static Vector3 Unproject(Matrix4x4 m, Vector4 clip)
        {
            Vector4 p = Multiply(m, clip);
            return new Vector3(p.x, p.y, p.z) / (p.w == 0f ? 1e-7f : p.w);
        }

        static Vector4 Multiply(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        // Raises the render events for this camera once; a solid-colour clear fills the target texture.
        public void Render() => RenderHost.RenderCamera(this);
    }

    // The host's rendering step: camera events only. Call Frame() once a frame, after LateUpdate.
    internal static class RenderHost
    {
        internal static void Frame()
        {
            foreach (Camera camera in Object.FindObjectsByType<Camera>())
                if (Object.Alive(camera) && camera.isActiveAndEnabled) RenderCamera(camera);
        }

        internal static void RenderCamera(Camera camera)
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBegin(context, camera);
            Camera.onPreCull?.Invoke(camera);
            if (camera.targetTexture != null)
            {
                camera.targetTexture.Create();
                if (camera.clearFlags == CameraClearFlags.SolidColor) camera.targetTexture.Clear(camera.backgroundColor);
            }
            Camera.onPostRender?.Invoke(camera);
            RenderPipelineManager.RaiseEnd(context, camera);
        }
    }
}
