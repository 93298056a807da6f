/*
 * Builds a quest step's one-line objective as IMGUI rich text, with items and places in gold bold
 * and all other text escaped. Read caches the result per step object in a weak table, so entries
 * go away with the step. It rebuilds only when the location override changes. Build uses a
 * template for deliver, collect, talk or visit when that template has its data. Otherwise it falls
 * back to the briefing's "what" text plus a location or report-back clause.
 */
using System;
using System.Collections.Generic;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// The primary objective sentence. The first gold value is always the thing to find or act on and the
    /// second is where it happens. This deliberately rewrites generic phrasing (including legacy
    /// server copy such as “hunt X” with a location) instead of showing a technical target group.
    /// </summary>
    internal static class QuestInstructionSentence
    {
        private sealed class Cached { internal string Location; internal string Text; }
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JObject, Cached> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<JObject, Cached>();

        internal static string Read(JObject step, HudSnapshot model, string locationOverride = null)
        {
            Cached cached = Cache.GetValue(step, _ => new Cached());
            // The cache key ignores model, so changed material names appear only after the
            // override changes or the step object is replaced.
            if (cached.Text != null && cached.Location == locationOverride) return cached.Text;
            cached.Location = locationOverride;
            return cached.Text = Build(step, model, locationOverride);
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities added for angle brackets are not
        /// escaped twice.
        /// </summary>
        internal static string Escape(string value) =>
            (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        private static string Gold(string value) => "<color=#d6b777><b>" + Escape(value) + "</b></color>";
        private static string Clean(string value)
        {
            value = (value ?? "").Trim();
            // Placeholders such as "You", "You …", "The marked …" and the two generic labels
            // become empty, so callers omit that part of the sentence.
            return value.Equals("You", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("You ", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("The marked", StringComparison.OrdinalIgnoreCase) ||
                value == "Assigned wildlife zone" || value == "The assigned workbench" ? "" : value;
        }
        private static string At(string location) =>
            string.IsNullOrEmpty(location) ? "" : " at " + Gold(location);
        /// <summary>
        /// An empty person never matches, so a missing speaker cannot suppress a location.
        /// </summary>
        private static bool SamePerson(string destination, string person) =>
            person.Length > 0 && destination.Equals(person, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Uses " to " when the destination is the person and " at " otherwise. Destination "Elder"
        /// with person "elder" gives " to " plus a gold Elder.
        /// </summary>
        private static string Destination(string destination, string person) =>
            string.IsNullOrEmpty(destination)
                ? "" : (SamePerson(destination, person) ? " to " : " at ") + Gold(destination);

        /// <summary>
        /// Leaves exactly one full stop: "Collect ore; " becomes "Collect ore.".
        /// </summary>
        private static string End(string text) =>
            text.TrimEnd().TrimEnd('.', ';') + ".";

        private static string Build(JObject step, HudSnapshot model, string locationOverride)
        {
            string type = (string)step["type"] ?? "";
            string who = (string)step["briefing"]?["who"] ?? "";
            string speaker = Clean((string)step["speaker"]);
            // Falls back to the briefing's who when the speaker is missing or a placeholder.
            if (speaker.Length == 0) speaker = Clean(who);
            speaker = speaker.Replace(" (report back)", "");
            string where = locationOverride;
            // A null override uses the briefing location or target label. An empty override
            // suppresses both.
            if (locationOverride == null)
                where = (string)step["briefing"]?["where"] ?? (string)step["target"]?["label"];
            string target = Clean(where);
            string requestedBy = "";
            // Whatever follows "Requested by " in who names the requester for collect sentences.
            int by = who.IndexOf("Requested by ", StringComparison.OrdinalIgnoreCase);
            if (by >= 0) requestedBy = who.Substring(by + "Requested by ".Length).Trim();

            var parts = new System.Collections.Generic.List<string>();
            // Each positive need becomes a gold "count name" entry in JSON order, with coin keys
            // printed as Coins. For example, {"coin":10} gives "10 Coins".
            if (step["needs"] is JObject needs)
                foreach (JProperty need in needs.Properties())
                    if ((int?)need.Value is int q && q > 0)
                        parts.Add(Gold(need.Value + " " + (need.Name == "coins" || need.Name == "coin"
                            ? "Coins" : model.MaterialName(need.Name))));
            string items = string.Join(", ", parts);

            if (type == "deliver" && items.Length > 0)
                return End("Bring " + items + (speaker.Length > 0 ? " to " + Escape(speaker) : "") +
                    (SamePerson(target, speaker) ? "" : At(target)));
            // With a requester the result reads "R needs 3 X. Collect it at Y.", using "them" when
            // there are several items.
            if (type == "collect" && items.Length > 0)
                return requestedBy.Length > 0
                    ? Escape(requestedBy) + " needs " + items + ". Collect " +
                        (parts.Count == 1 ? "it" : "them") + At(target) + "."
                    : End("Collect " + items + At(target));
            if (type == "talk" && speaker.Length > 0)
                return End("Speak to " + Escape(speaker) + (SamePerson(target, speaker) ? "" : At(target)));
            if (type == "visit" && target.Length > 0) return End("Go to " + Gold(target));

            // Reached by other step types, or when a template lacks its items, speaker or target.
            string what = (string)step["briefing"]?["what"];
            if (string.IsNullOrWhiteSpace(what)) what = (string)step["title"] ?? "Follow the quest objective";
            string sentence = End(Escape(what));
            if (target.Length > 0)
            {
                // A target such as "Old mill · Report back: Elder" gives "… at Old mill. Then
                // report back …", with "to" when Elder is the speaker.
                int report = target.IndexOf(" · Report back: ", StringComparison.Ordinal);
                if (report >= 0)
                {
                    string objective = Clean(target.Substring(0, report));
                    string returnTo = Clean(target.Substring(report + " · Report back: ".Length));
                    if (objective.Length > 0) sentence = End(Escape(what).TrimEnd('.', ';') + At(objective));
                    if (returnTo.Length > 0)
                        sentence += " Then report back" + Destination(returnTo, speaker) + ".";
                }
                else sentence = End(Escape(what).TrimEnd('.', ';') + Destination(target, speaker));
            }
            return sentence;
        }
    }
}
