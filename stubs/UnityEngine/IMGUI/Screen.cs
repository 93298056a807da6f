// Unity stand-in: the window and the pointer (Screen, Cursor); they hold their settings.
namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow = 1 }
    public enum CursorLockMode { None, Locked }
    public enum CursorMode { Auto }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless set internally, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static FullScreenMode fullScreenMode { get; internal set; } = FullScreenMode.FullScreenWindow;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static Texture2D texture { get; private set; }
        internal static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}
