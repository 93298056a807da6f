using System;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>The minimap's moon dial: the town moon's current phase, dimmed by day.</summary>
    public sealed class HudMoon : IDisposable
    {
        Texture2D texture;
        double painted;

        public void Draw(Rect dial)
        {
            double now = TownClock.Now, phase = TownClock.MoonPhase(now);
            // The disc is painted once and repainted only after the phase has moved 1/256 of a
            // month, about every 2.8 hours.
            if (texture == null) { texture = TownSkyTextures.Moon(phase); painted = phase; }
            else if (Math.Abs(phase - painted) >= 1 / 256d) { TownSkyTextures.PaintMoon(texture, phase); painted = phase; }
            // The moon sits at the foot of the dial, opposite the "N" at its head.
            var moon = new Rect(dial.center.x - 12, dial.yMax - 40, 24, 24);
            Color color = GUI.color;
            // Full strength at night; by day the moon fades to 45%.
            GUI.color = new Color(1, 1, 1, Mathf.Lerp(1f, .45f, TownClock.DaylightAt(now)));
            GUI.DrawTexture(moon, texture, ScaleMode.ScaleToFit);
            GUI.color = color;
            GUI.Label(moon, new GUIContent("", TownClock.MoonName(now)), GUIStyle.none);
        }

        public void Dispose() { if (texture != null) UnityEngine.Object.Destroy(texture); texture = null; }
    }
}
