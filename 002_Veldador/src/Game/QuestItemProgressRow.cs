/*
 * Turns a quest chain and its current step into a progress record for one quest item, and draws
 * that record as a card. Read handles wildlife-hunt steps itself: the required count comes from
 * the step's "count" and the collected count from the chain's wildlifeHunts progress, keyed by
 * step id. Any other step type goes to CompletedCollection, which looks for a carried item that
 * belongs to a finished hunt. Draw picks the card text and the done state from Collected and
 * Required.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class QuestItemProgressRow
    {
        public sealed class Progress
        {
            public string Name, Icon;
            /// <summary>
            /// Short card form, e.g. Collected 2, Required 5, Unit "collected" gives "2 / 5
            /// collected".
            /// </summary>
            public string CardText => Collected + " / " + Required + " " + Unit;
            /// <summary>
            /// Long form; with Required 0 it omits the total, e.g. "3 collected".
            /// </summary>
            public string Text => Required > 0 ? Collected + " of " + Required + " collected" : Collected + " collected";
            public int Collected, Required;
            public string Unit = "collected";
        }

        public static Progress Read(JToken chain, JToken step)
        {
            if (!(step is JObject current)) return null;
            // Steps that are not hunts report a finished hunt's carried item instead, or null if
            // there is none.
            if ((string)current["type"] != "wildlife-hunt") return CompletedCollection(chain as JObject);
            var species = (string)current["wildlife"]?["species"] ?? "Wildlife";
            // Capitalises only the first letter, e.g. "boar" becomes "Boar"; an empty species is
            // left as it is.
            if (species.Length > 0) species = char.ToUpperInvariant(species[0]) + species.Substring(1);
            // A questDrop object switches the record from the animal itself to a named drop item.
            var definition = (current["wildlife"] as JObject)?["questDrop"] as JObject;
            var id = (string)current["id"];
            if (string.IsNullOrEmpty(id)) return null;
            // Missing, non-integer, zero or negative counts all become a requirement of 1, so
            // Required is never 0 here.
            var required = Mathf.Max(1, ReadCount(current["count"], 1));
            var hunts = ((chain as JObject)?["progress"] as JObject)?["wildlifeHunts"] as JObject;
            // A missing progress entry counts as 0 collected; the value is clamped to 0..required
            // below.
            var collected = ReadCount(hunts?[id], 0);
            return new Progress
            {
                Name = definition != null ? (string)definition["name"] ?? "Quest item" : species,
                Icon = definition == null ? "wildlife-" + species.ToLowerInvariant() : null,
                Unit = definition == null ? "hunted & looted" : "collected",
                Required = required,
                Collected = Mathf.Clamp(collected, 0, required)
            };
        }

        private static Progress CompletedCollection(JObject chain)
        {
            // All four tokens must exist with the right JSON kind, or there is nothing to report.
            if (!(chain?["carriedItems"] is JArray carried) || !(chain["progress"] is JObject progress) || !(progress["wildlifeHunts"] is JObject hunts) || !(progress["done"] is JArray done)) return null;
            // Walks backwards so the most recently finished step wins.
            for (var i = done.Count - 1; i >= 0; i--)
            {
                var id = (string)done[i];
                // Skips finished ids that have no positive hunt count.
                if (string.IsNullOrEmpty(id) || ReadCount(hunts[id], 0) <= 0) continue;
                foreach (var token in carried)
                    if (token is JObject item && (string)item["id"] == id)
                        return new Progress { Name = (string)item["name"] ?? "Quest item", Collected = ReadCount(item["quantity"], 0), Required = ReadCount(item["required"], 0) };
            }
            return null;
        }

        /// <summary>
        /// Accepts only JValue tokens whose text parses as an invariant-culture integer; null,
        /// objects, arrays and text such as "abc" give the fallback.
        /// </summary>
        private static int ReadCount(JToken value, int fallback) => value is JValue && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : fallback;

        /// <summary>
        /// Without an icon id, the artwork is looked up by item name; the card shows as done only
        /// when a positive requirement is reached.
        /// </summary>
        public static void Draw(Rect rect, Progress progress) => QuestItemCard.Draw(rect, progress.Icon ?? QuestItemArtwork.Icon(progress.Name), progress.Name, progress.Required > 0 ? progress.CardText : progress.Text, progress.Required > 0 && progress.Collected >= progress.Required, null);
    }
}
