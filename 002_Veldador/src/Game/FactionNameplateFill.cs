/*
 * Makes and caches one soft, lit, lightly noisy plate texture per colour. Draw stretches it as a
 * nameplate fill, and DrawCircle crops it into a tinted circle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game {
	public static class FactionNameplateFill {
		static readonly Dictionary<Color, Texture2D> textures = new Dictionary<Color, Texture2D>();
		public static void Draw(Rect rect, Color color) =>
			GUI.DrawTexture(rect, TextureFor(color), ScaleMode.StretchToFill);
		internal static void DrawCircle(Rect rect, Color color, float brightness) =>
			GUI.DrawTexture(rect, TextureFor(color), ScaleMode.ScaleAndCrop, true,
				0f, new Color(brightness, brightness, brightness), 0f, rect.width / 2f);
		static Texture2D TextureFor(Color color) {
			if (textures.TryGetValue(color, out var texture)) return texture;
			texture = new Texture2D(256, 64, TextureFormat.RGBA32, false) {
				hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
			};
			var pixels = new Color[256 * 64];
			for (int y = 0; y < 64; y++) for (int x = 0; x < 256; x++) {
				float u = x / 255f, v = y / 63f;
				// A radial highlight centred at (.42, .56) fades with distance, so the brightness
				// factor runs from about 1.06 at the centre down to .44.
				float light = Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow((u - .42f) * 1.4f, 2f) + Mathf.Pow((v - .56f) * 1.5f, 2f)));
				float noise = (Mathf.PerlinNoise(x * .53f, y * .53f) - .5f) * .12f +
					(Mathf.PerlinNoise(x * .12f, y * .12f) - .5f) * .08f;
				var value = color * (.44f + light * .62f + noise);
				// Alpha rises smoothly from 0 at the border to 1 at nine pixels in from the sides
				// and six from the top and bottom, and it replaces the colour's own alpha.
				float edge = Mathf.Min(Mathf.Min(x, 255 - x) / 9f, Mathf.Min(y, 63 - y) / 6f);
				value.a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(edge));
				pixels[y * 256 + x] = value;
			}
			texture.SetPixels(pixels);
			texture.Apply(false, true);
			return textures[color] = texture;
		}
	}
}
