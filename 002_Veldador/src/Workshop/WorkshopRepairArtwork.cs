/*
 * Maps a repair activity to a board texture key and caches each loaded Texture2D under that key.
 * Fit then centres an image inside a layout rect while keeping its aspect ratio.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    public static class WorkshopRepairArtwork
    {
        static readonly Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        public static string Key(JObject activity)
        {
            // If the step's title matches the parcel stand repair (trimmed, case-insensitive), it
            // always uses the fixed key and ignores any background field.
            if (string.Equals(((string)activity?["title"] ?? "").Trim(), "Repair the parcel stand", System.StringComparison.OrdinalIgnoreCase))
                return "parcel-stand";
            return (string)activity?["background"];
        }
        public static Texture2D Load(JObject activity)
        {
            string key = Key(activity);
            // A failed Resources.Load returns null, and that null is cached too, so the lookup is
            // not repeated for that key.
            return string.IsNullOrEmpty(key) ? null : (images.TryGetValue(key, out var image) ? image
                : (images[key] = Resources.Load<Texture2D>("Workshop/board-" + key)));
        }
        public static Rect Fit(Rect bounds, Texture2D image)
        {
            if (image == null) return bounds;
            // Example: bounds of 200×100 with a 400×100 image give scale min(0.5, 1) = 0.5. The
            // result is a 200×50 rect, centred vertically.
            var scale = Mathf.Min(bounds.width / image.width, bounds.height / image.height);
            var size = new Vector2(image.width * scale, image.height * scale);
            return new Rect(bounds.center - size * 0.5f, size);
        }
    }
}
