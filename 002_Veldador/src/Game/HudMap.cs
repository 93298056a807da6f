/*
 * Runs the minimap. An orthographic camera placed above the player renders into a 384-pixel
 * RenderTexture, but only when FilteredMapCamera is asked for a capture. UpdateView moves the
 * camera and records the player's position; Draw later uses that position for marker filtering and
 * coordinates, so UpdateView runs first. Draw clips the texture to a circle and lays a sliced
 * frame over it. It then adds quest markers, other players, the facing arrow, the moon and an
 * optional coordinates plaque. Range is the camera's orthographic size, changed by Zoom.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Veldador.Workshop;

namespace Veldador.Game
{
    public sealed class HudMap : MonoBehaviour
    {
        Camera view;
        FilteredMapCamera filtered;
        RenderTexture texture;
        Texture2D frame;
        readonly HudPlayerMarkers players = new();
        readonly GatherMarkerRegionFilter markerRegions = new();
        readonly HudMoon moon = new();
        /// <summary>
        /// Last position passed to UpdateView. It is not updated while the map is hidden.
        /// </summary>
        Vector3 keeperPosition;
        Vector2Int lastCoordinates;
        /// <summary>
        /// Rebuilt only when the rounded coordinates change, so a new string is not allocated every
        /// frame.
        /// </summary>
        string coordinateText;
        public float Range { get; private set; } = 24f;
        /// <summary>
        /// Factors below 1 zoom in; for example, 24 × 0.8 = 19.2. The result is kept between 10 and
        /// 80.
        /// </summary>
        public void Zoom(float factor) => Range = Mathf.Clamp(Range * factor, 10f, 80f);
        void Awake()
        {
            frame = Resources.Load<Texture2D>("Hud/minimap-frame");
            view = new GameObject("HUD map camera").AddComponent<Camera>();
            view.transform.SetParent(transform, false);
            filtered = view.gameObject.AddComponent<FilteredMapCamera>();
            // With the camera 200 above the player, a far plane of 450 reaches 250 below the
            // player.
            filtered.CacheNeighborhood = true; view.orthographic = true; view.nearClipPlane = .1f; view.farClipPlane = 450;
            view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(.11f, .16f, .12f);
            // The map camera leaves out layers 29 and above.
            view.cullingMask = (1 << 29) - 1;
            view.depth = -10; view.allowHDR = false; view.allowMSAA = false;
            var data = view.GetUniversalAdditionalCameraData(); data.renderPostProcessing = false;
            data.renderShadows = false; data.requiresColorTexture = false; data.requiresDepthTexture = false;
            // The texture has a 24-bit depth buffer. The camera stays disabled so that it never
            // renders by itself.
            texture = new RenderTexture(384, 384, 24) { name = "Veldador minimap" }; view.targetTexture = texture; view.enabled = false;
        }
        public void UpdateView(bool visible, Vector3 player, bool expanded)
        {
            view.enabled = false; // Explicit, on-demand capture.
            // When the map is hidden, no capture is requested and the camera is left where it was.
            if (visible) filtered.Request();
            if (!visible) return;
            keeperPosition = player;
            // The map deliberately holds north upward. The Keeper icon supplies orientation
            // without spinning every building sign, doorway and collider in the surrounding scene.
            view.transform.position = player + Vector3.up * 200f;
            // A pitch of 90 looks straight down. The 180 yaw is matched by the 180 added to the
            // facing arrow in Draw.
            view.transform.rotation = Quaternion.Euler(90f, 180f, 0f); view.orthographicSize = Range;
        }
        public void Draw(Rect rect, Transform facing, HudSnapshot model, bool expanded = false)
        {
            // Non-Repaint events return early, so nothing here draws or updates during input or
            // layout passes.
            if (Event.current.type != EventType.Repaint) return;
            // Fit the circular camera texture inside the frame's opaque interior.
            var size = rect.width * .835f;
            var map = new Rect(rect.x + rect.width * .081f, rect.y + rect.height * .074f, size, size);
            // A corner radius of half the width clips the square texture to a circle.
            GUI.DrawTexture(map, texture, ScaleMode.StretchToFill, true, 0, Color.white, 0, map.width / 2);
            DrawDialFrame(rect);
            HudPaint.Text(new Rect(rect.center.x - 14, rect.y + 18, 28, 20), "N", 13);
            markerRegions.Update(gameObject.scene, keeperPosition);
            HudQuestMarkers.Draw(map, view, model, GetComponent<TownNpcs>(), false, markerRegions);
            // If the object has no GameFlow, a null session is passed.
            players.Draw(map, view, GetComponent<GameFlow>()?.session, false, 6, markerRegions);
            HudPaint.Direction(new Rect(map.center.x - 12, map.center.y - 12, 24, 24), 180 + facing.eulerAngles.y);
            moon.Draw(rect);
            if (GraphicsPreferences.ShowCoordinates)
            {
                var coordinates = new Vector2Int(Mathf.RoundToInt(keeperPosition.x), Mathf.RoundToInt(keeperPosition.z));
                if (coordinateText == null || coordinates != lastCoordinates)
                {
                    coordinateText = $"X {coordinates.x}    Z {coordinates.y}";
                    lastCoordinates = coordinates;
                }
                // The plaque sits below the frame, separated by 32/665 of the frame height plus
                // one point.
                var plaqueHeight = rect.height * 32f / 665f;
                var plaque = new Rect(rect.center.x - 81, rect.yMax + plaqueHeight + 1, 162, 25);
                HudArt.Frame(plaque, "plaque");
                HudPaint.Text(plaque, coordinateText, 13);
            }
        }
        // Three slices are drawn in place; the fourth is rotated about the dial's centre.
        void DrawDialFrame(Rect rect)
        {
            // Slices are in source pixels of a 738×665 frame image and are scaled to the target
            // rect.
            DrawFrameSlice(rect, new Rect(0, 0, 738, 590));
            DrawFrameSlice(rect, new Rect(0, 590, 214, 75));
            DrawFrameSlice(rect, new Rect(522, 590, 216, 75));
            // The pivot is at 348/665 of the frame height, which is the dial's centre rather than
            // the rect's centre.
            var pivot = new Vector2(rect.center.x, rect.y + rect.height * 348f / 665f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = oldMatrix * Matrix4x4.Translate(pivot) *
                Matrix4x4.Rotate(Quaternion.Euler(0, 0, -90)) * Matrix4x4.Translate(-pivot);
            // finally restores the GUI matrix even if drawing throws, so later HUD drawing is not
            // left rotated.
            try { DrawFrameSlice(rect, new Rect(20, 193, 107, 308)); }
            finally { GUI.matrix = oldMatrix; }
        }
        void DrawFrameSlice(Rect rect, Rect slice)
        {
            // slice uses source pixels with a top-left origin; GUI coordinates require
            // the normalised lower-left origin expected by UV rectangles.
            var rectangle = new Rect(rect.x + rect.width * slice.x / 738, rect.y + rect.height * slice.y / 665,
                rect.width * slice.width / 738, rect.height * slice.height / 665);
            // For example, the slice (0, 590, 214, 75) has yMax 665, so v = 0 with a height of
            // 75/665.
            var uv = new Rect(slice.x / 738, 1 - slice.yMax / 665, slice.width / 738, slice.height / 665);
            GUI.DrawTextureWithTexCoords(rectangle, frame, uv);
        }
        void OnDestroy()
        {
            // The moon is disposed and the camera is detached before the RenderTexture is released
            // and destroyed.
            moon.Dispose();
            if (view) view.targetTexture = null;
            if (texture) { texture.Release(); Destroy(texture); }
        }
    }
}
