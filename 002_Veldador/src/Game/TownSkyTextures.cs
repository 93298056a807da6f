/*
 * Builds sky textures procedurally. Moon makes a 64×64 texture and hands it to PaintMoon, which
 * shades a disc for a phase and can also repaint an existing texture. Stars fills a 2048×1024
 * equirectangular map from a fixed-seed generator, so every call yields the same 650 star
 * placements.
 */
using UnityEngine;

namespace Veldador.Game
{
    public static class TownSkyTextures
    {
        public static Texture2D Moon(double phase)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            PaintMoon(texture, phase);
            return texture;
        }

        /// <summary>
        /// Writes a 64×64 region. Phase is a fraction of the cycle: 0 lights nothing, 0.25 lights
        /// the half with u &gt; 0, and 0.5 lights the whole disc.
        /// </summary>
        public static void PaintMoon(Texture2D texture, double phase)
        {
            float waxing = (float)phase * Mathf.PI * 2f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Coordinates are normalised to a disc of radius 29.44 pixels around the
                    // centre. Pixels outside it are transparent.
                    float u = (x + .5f - 32f) / 29.44f;
                    float v = (y + .5f - 32f) / 29.44f;
                    float disc = u * u + v * v;
                    if (disc > 1f) { texture.SetPixel(x, y, Color.clear); continue; }
                    float terminator = Mathf.Sqrt(1f - disc);
                    // Lit pixels range from 180 to 230 and dark ones from 36 to 48, brighter
                    // toward the centre. The green and blue offsets give a cool tint.
                    float lit = u * Mathf.Sin(waxing) - terminator * Mathf.Cos(waxing) > 0f ? 180f + terminator * 50f : 36f + terminator * 12f;
                    texture.SetPixel(x, y, new Color(lit / 255f, (lit + 7f) / 255f, (lit + 13f) / 255f));
                }
            }
            texture.Apply();
        }

        // Equirectangular star map covering the whole sky.
        public static Texture2D Stars()
        {
            const int width = 2048, height = 1024;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[width * height];
            uint state = 94127u;
            // A linear congruential generator that wraps modulo 2^32 through uint overflow and
            // returns values in [0, 1).
            float Random() { state = state * 1664525u + 1013904223u; return (float)(state / 4294967296d); }
            for (int i = 0; i < 650; i++)
            {
                float sinLatitude = .07f + Random() * .93f; // Avoid placing stars inside the pale horizon band.
                float longitude = Random() * Mathf.PI * 2f;
                float brightness = .3f + Random() * .7f;
                // The renderer maps texture u=0.5 to world -Z. Align the wrapped
                // image to compass azimuth 0 behind the browser camera.
                int x = Mathf.FloorToInt((Mathf.Atan2(Mathf.Sin(longitude), -Mathf.Cos(longitude)) / (Mathf.PI * 2f) + .5f) * width) % width;
                // Because sinLatitude is at least .07, stars land only at y ≥ about 534 of 1024.
                int y = Mathf.Clamp(Mathf.FloorToInt((Mathf.Asin(sinLatitude) / Mathf.PI + .5f) * height), 0, height - 1);
                // Unwritten pixels stay transparent black. A star that lands on the same pixel as
                // an earlier one overwrites it.
                pixels[y * width + x] = new Color(brightness * .8f, brightness * .88f, brightness, 1f);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
