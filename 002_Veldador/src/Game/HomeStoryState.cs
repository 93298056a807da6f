/*
 * Static checks of the keepsake chain inside a quest catalog, reading "chains" entries by id and
 * their "progress" object with "done", "choices" and "complete". Null or missing data makes each
 * check false and Progress null.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Veldador.Game
{
    public static class HomeStoryState
    {
        public const string Quest = "veldador-keepsake-the-gift";

        /// <summary>
        /// First chain whose id equals Quest; null if none matches.
        /// </summary>
        public static JObject Progress(JObject catalog) =>
            (catalog?["chains"] as JArray)?.OfType<JObject>().FirstOrDefault(q => (string)q["id"] == Quest)?["progress"] as JObject;

        public static bool Revealed(JObject catalog) =>
            Progress(catalog)?["done"] is JArray done && done.Values<string>().Contains("step-2");

        /// <summary>
        /// True once ashfang-arrives is done, or when any step of the keepsake chain targets the
        /// listed objective id.
        /// </summary>
        public static bool Manor(JObject catalog) =>
            Ashfang(catalog) || catalog?["chains"] is JArray chains && chains.OfType<JObject>().Any(q =>
                (string)q["id"] == Quest && q["steps"] is JArray steps &&
                steps.OfType<JObject>().Any(s => (string)s["target"]?["id"] == "qobj-b9330baec2d34414a42563ae2befb3a7"));

        public static bool Ashfang(JObject catalog) =>
            Progress(catalog)?["done"] is JArray done && done.Values<string>().Contains("ashfang-arrives");

        /// <summary>
        /// Needs the step-7 choice "leave". Outside the manor that alone suffices; in the manor
        /// "complete" must also be true, so leave with complete missing gives false.
        /// </summary>
        public static bool Departed(JObject catalog)
        {
            if ((string)(Progress(catalog)?["choices"] as JObject)?["step-7"] != "leave") return false;
            return !Manor(catalog) || ((bool?)Progress(catalog)?["complete"]).GetValueOrDefault();
        }

        /// <summary>
        /// True for either listed chain id with at least one step; progress is not consulted.
        /// </summary>
        public static bool AwaitingGift(JObject catalog) =>
            catalog?["chains"] is JArray chains && chains.OfType<JObject>().Any(q =>
                ((string)q["id"] == Quest || (string)q["id"] == "veldador-level-ten-a-gift-freely-given") &&
                (q["steps"] as JArray)?.Count > 0);
    }
}
