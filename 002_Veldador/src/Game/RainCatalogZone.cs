using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// One row of a published rain catalog ("veldador-rain-zones" version 1): an area of one scene,
    /// outlined in Unity world X/Z, with its chance of rain in each weather spell and the look of
    /// the rain inside it.
    /// <code>{"id": "square", "key": "town", "scene": "VeldadorTown", "priority": 0, "enabled": true,
    ///  "probability": 0.3, "intensity": 0.2, "haze": 0.15, "outline": [[x, z], [x, z], [x, z]]}</code>
    /// id and scene are non-empty strings. key names the forecast, so zones sharing a key rain
    /// together; it defaults to id. priority (an integer) defaults to 0 and enabled to true.
    /// probability, intensity and haze are numbers from 0 to 1, and the outline has three or more
    /// corners. A row that breaks any of this throws FormatException.
    /// </summary>
    public sealed class RainCatalogZone
    {
        readonly WildlifeHabitat outline;
        public string Id { get; }
        public string Key { get; }
        public string Scene { get; }
        public int Priority { get; }
        public bool Enabled { get; }
        public float Probability { get; }
        public float Intensity { get; }
        public float Haze { get; }

        public RainCatalogZone(JObject row)
        {
            Id = Text(row, "id");
            Key = row["key"] == null ? Id : Text(row, "key");
            Scene = Text(row, "scene");
            JToken priority = row["priority"], enabled = row["enabled"];
            Priority = priority == null ? 0 : priority.Type == JTokenType.Integer ? (int)priority : throw Invalid("priority");
            Enabled = enabled == null || (enabled.Type == JTokenType.Boolean ? (bool)enabled : throw Invalid("enabled"));
            Probability = Fraction(row, "probability");
            Intensity = Fraction(row, "intensity");
            Haze = Fraction(row, "haze");
            if (row["outline"] is not JArray corners || corners.Count < 3) throw Invalid("outline");
            foreach (JToken corner in corners)
                if (corner is not JArray pair || pair.Count != 2 || !Number(pair[0]) || !Number(pair[1]))
                    throw Invalid("outline");
            // The outline is measured by WildlifeHabitat as an authored area centred on its first
            // corner.
            outline = new WildlifeHabitat(new JObject
            {
                ["x"] = corners[0][0], ["z"] = corners[0][1], ["areaId"] = Id, ["_boundary"] = corners
            });
        }

        /// <summary>Whether the position lies inside the outline or on its edge; height is ignored.</summary>
        public bool Contains(Vector3 position) => outline.Contains(new Vector2(position.x, position.z));

        static string Text(JObject row, string name) =>
            row[name] is JValue { Type: JTokenType.String } value && !string.IsNullOrEmpty((string)value)
                ? (string)value : throw Invalid(name);
        static float Fraction(JObject row, string name) =>
            Number(row[name]) && (float)row[name] is >= 0f and <= 1f ? (float)row[name] : throw Invalid(name);
        static bool Number(JToken value) =>
            value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float) && float.IsFinite((float)value);
        static FormatException Invalid(string field) => new FormatException("Invalid rain zone " + field + ".");
    }
}
