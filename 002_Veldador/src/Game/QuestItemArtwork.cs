/*
 * Resolves item names to icon ids and icon ids to Resources paths. On the first lookup the name
 * table is built from the Hud/catalog text asset plus fixed entries. Keys are normalized so case,
 * whitespace, hyphens and underscores don't matter. Resolved paths are cached per icon.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Local icon identity plus a cache of already-resolved Resources only. No remote art or loading.</summary>
    public static class QuestItemArtwork
    {
        private static Dictionary<string, string> names;
        private static readonly Dictionary<string, string> paths = new Dictionary<string, string>();

        /// <summary>
        /// Any name missing from the table gets beltBuckle.
        /// </summary>
        public static string Icon(string name) => TryIcon(name, out string id) ? id : "beltBuckle";
        public static bool TryIcon(string name, out string id)
        {
            if (names == null) Initialize();
            return names.TryGetValue(Key(name), out id);
        }

        public static string ResourcePath(string name)
        {
            string icon = Icon(name);
            if (!paths.TryGetValue(icon, out string path))
            {
                string raw = "Hud/Inventory/" + icon;
                // Uses the Inventory folder when a texture loads from there, and otherwise the
                // Browser folder. The choice is cached, so each icon is probed once.
                path = Resources.Load<Texture2D>(raw) != null ? raw : "Hud/Browser/" + icon;
                paths[icon] = path;
            }
            return path;
        }
        private static void Initialize()
        {
            names = new Dictionary<string, string>();
            TextAsset catalog = Resources.Load<TextAsset>("Hud/catalog");
            var json = catalog != null ? JObject.Parse(catalog.text) : new JObject();
            // A missing catalog or a missing array simply contributes nothing, leaving only the
            // fixed entries.
            foreach (JToken item in (json["materials"] as JArray) ?? new JArray())
                Register((string)item["id"], (string)item["name"]);
            foreach (JToken food in (json["foods"] as JArray) ?? new JArray())
            {
                Register((string)food["id"], (string)food["name"]);
                Alias(FoodPresentation.Name(food), (string)food["id"]);
            }
            Register("wolven-insignia", "Wolven Insignia");
            Register("bat-wing", "Bat Wing");
            Register("coin", "Coins");
            Register("moonshards", "Raw moonshards");
            // Later writes win, so these aliases override any catalog mapping with the same key.
            Alias("Bone", "bones"); Alias("Fibre", "fiber"); Alias("Vegetable", "vegetables");
            Alias("Moonshard", "moonshards"); Alias("Raw moonshard", "moonshards");
        }
        private static void Register(string id, string display)
        {
            if (string.IsNullOrEmpty(id)) return;
            Alias(id, id); Alias(display, id);
            // Adds a simple plural, so "Bat Wing" also matches "Bat Wings". Names already ending
            // in s get none.
            if (!string.IsNullOrEmpty(display) && !display.EndsWith("s", System.StringComparison.OrdinalIgnoreCase))
                Alias(display + "s", id);
        }
        private static void Alias(string name, string id)
        {
            string key = Key(name);
            // Names that normalize to nothing are ignored.
            if (key.Length > 0) names[key] = id;
        }
        private static string Key(string value)
        {
            var builder = new StringBuilder();
            foreach (char c in value ?? "")
                if (!char.IsWhiteSpace(c) && c != '-' && c != '_') builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }
    }
}
