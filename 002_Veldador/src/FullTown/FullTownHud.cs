/*
 * Draws an immediate-mode overlay: a title box showing the published layout revision and, on
 * screens at least 230 pixels tall, a bottom box listing the controls. Everything is drawn inside
 * a GraphicsPathDiagnostics scope.
 */
using UnityEngine;
using Veldador.Game;

namespace Veldador.FullTown
{
    public sealed class FullTownHud : MonoBehaviour
    {
        public int revision;
        private GUIStyle text;

        private void OnGUI()
        {
            using (GraphicsPathDiagnostics.Gui("FullTownHud", Event.current))
            {
            // The style is created lazily because GUI.skin can only be read inside OnGUI.
            if (text == null)
                text = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
            // The panel width follows the screen minus 24 pixels of margin, capped at 740.
            float width = Mathf.Min(Screen.width - 24, 740);
            GUI.Box(new Rect(12, 12, Mathf.Min(width, 340), 48), GUIContent.none);
            GUI.Label(new Rect(24, 18, Mathf.Min(width - 24, 320), 44),
                      "VELDADOR  ·  Full town exterior\nPublished layout " + revision, text);
            if (Screen.height < 230)
                return;
            GUI.Box(new Rect(12, Screen.height - 72, width, 60), GUIContent.none);
            GUI.Label(new Rect(24, Screen.height - 66, width - 24, 54),
                      "Keyboard: move / turn / strafe    Mouse drag: camera\n" +
                      "Wheel: zoom    Controls / Camera: remap keys and settings", text);
            }
        }
    }
}
