/*
 * Collects the quest entries an NPC shows from a JSON catalog and sorts them for display. The
 * entries are every step of every "chains" entry whose target matches the NPC, plus each
 * "upcoming" chain whose own target matches, added as locked. Entry wraps a chain and an optional
 * step, and derives the lock level, the offer or restart state and a chain:step key.
 * NpcQuestNavigation keeps a focused key over the sorted list, moving it and reconciling it as the
 * list changes. NpcQuestRow draws one entry as a button with a padlock or the marker glyph that
 * QuestMarkerStyle supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    public static class NpcQuestEntries
    {
        public static List<Entry> For(JObject catalog, string npc)
        {
            var entries = new List<Entry>();
            // A missing or non-array "chains" value iterates an empty array and adds nothing. Each
            // element is cast to JObject.
            foreach (JObject chain in catalog["chains"] as JArray ?? new JArray())
            {
                foreach (JObject step in chain["steps"] as JArray ?? new JArray())
                {
                    if (Matches(step["target"], npc))
                        entries.Add(new Entry { Chain = chain, Step = step });
                }
            }
            // Upcoming chains are matched on the chain's own target and carry no Step, so their
            // Key ends with a bare ":".
            foreach (JObject chain in catalog["upcoming"] as JArray ?? new JArray())
            {
                if (Matches(chain["target"], npc))
                    entries.Add(new Entry { Chain = chain, Locked = true });
            }
            // Unlocked work before locked entries; ready turn-ins first, then required level and chain rank.
            return entries.OrderBy(e => e.Locked).ThenByDescending(e => QuestPriority.Ready(e))
                .ThenBy(e => e.Locked ? e.RequiredLevel : 0).ThenBy(e => QuestPriority.Rank(e.Chain)).ToList();
        }

        /// <summary>
        /// An id of "caretaker" is treated as "elias", and a target with no scene counts as
        /// "outside". Any other scene never matches. A null target leaves id null, so it matches
        /// only a null npc.
        /// </summary>
        public static bool Matches(JToken target, string npc)
        {
            string id = target?["id"]?.Value<string>();
            if (id == "caretaker") id = "elias";
            return (target?["scene"]?.Value<string>() ?? "outside") == "outside" && id == npc;
        }

        /// <summary>The shared quest marker's symbol for an NPC. Empty offers no symbol.</summary>
        public static string Symbol(JObject catalog, string npc) => Marker(catalog, npc, out _);

        /// <summary>The NPC's quest marker glyph; gold reports a marker whose priority is above one.</summary>
        public static string Marker(JObject catalog, string npc, out bool gold)
        {
            QuestMarkerStyle.Marker marker = QuestMarkerStyle.Npc(catalog, npc);
            gold = marker != null && marker.Priority > 1;
            return marker?.Symbol ?? "";
        }

        /// <summary>
        /// True when the step's type is one of these actions. A missing type casts to null, which
        /// is not in the list, so it gives false.
        /// </summary>
        public static bool ConversationAction(JObject step)
        {
            return new[] { "talk", "deliver", "collect", "wildlife-hunt", "visit", "inspect", "repair",
                "craft-item", "craft-belt", "craft-vest", "craft-leather" }.Contains((string)step["type"]);
        }

        public sealed class Entry
        {
            public JObject Chain;
            public JObject Step;
            public bool Locked;
            /// <summary>
            /// A missing minLevel reads as 1, and lower values are raised to 1. For example,
            /// minLevel 0 gives 1 and minLevel 7 gives 7.
            /// </summary>
            public int RequiredLevel => Math.Max(1, (int?)Chain["minLevel"] ?? 1);
            public string LockedDescription => $"Level {RequiredLevel} — " + (Chain["reason"]?.Value<string>() ?? "Locked");
            /// <summary>
            /// True only when the chain's progress object reports complete and the chain is also
            /// marked repeatable.
            /// </summary>
            public bool Restart
            {
                get
                {
                    JObject progress = Chain["progress"] as JObject;
                    return (bool?)progress?["complete"] == true
                        && (bool?)Chain["repeatable"] == true;
                }
            }
            /// <summary>
            /// An unlocked chain is offered when it has no progress (absent or JSON null), or when
            /// it is a completed repeatable chain.
            /// </summary>
            public bool Offer => !Locked && (Chain["progress"] == null || Chain["progress"].Type == JTokenType.Null || Restart);
            /// <summary>
            /// The chain id falls back to chainId. This key is what navigation compares, so two
            /// entries with the same chain and step ids share focus.
            /// </summary>
            public string Key => (string)(Chain["id"] ?? Chain["chainId"]) + ":" + Step?["id"]?.Value<string>();
        }
    }

    sealed class NpcQuestNavigation
    {
        /// <summary>
        /// Null until Focus or Reconcile sets it.
        /// </summary>
        internal string Focused { get; private set; }
        internal void Focus(string key) => Focused = key;

        /// <summary>If the focused step is no longer present, return to the first remaining task
        /// rather than trapping focus on a vanished entry.</summary>
        internal bool Reconcile(IReadOnlyList<NpcQuestEntries.Entry> entries)
        {
            // Returns false when the focus still exists. Otherwise focus moves to the first entry,
            // or to null on an empty list, and the method returns true, even if focus was already
            // null.
            if (entries.Any(e => e.Key == Focused)) return false;
            Focused = entries.FirstOrDefault()?.Key;
            return true;
        }

        /// <summary>Discrete focus movement for the task list. Clamps within the keyed order and
        /// reports whether a new key was focused.</summary>
        internal bool Move(IReadOnlyList<NpcQuestEntries.Entry> entries, int direction)
        {
            if (entries.Count == 0 || direction == 0) return false;
            // An unfocused list leaves current at Count, so one step in either direction lands on
            // the last entry. For example, with Count 3 and direction -1, Clamp(2, 0, 2) gives
            // index 2.
            int current = 0;
            while (current < entries.Count && entries[current].Key != Focused) current++;
            // At the ends the clamp returns the same index. For example, with 3 entries, index 2
            // and direction +1 stays at 2, so the method returns false.
            int next = Math.Clamp(current + direction, 0, entries.Count - 1);
            string key = entries[next].Key;
            if (Focused == key) return false;
            Focused = key;
            return true;
        }
    }

    /// <summary>Locked rows show their level requirement and draw a padlock in place of the quest marker.</summary>
    static class NpcQuestRow
    {
        /// <summary>
        /// Returns whether the row was pressed. The status is chosen in order: locked description,
        /// then Available, then Ready to turn in for a priority-3 marker, then In progress.
        /// </summary>
        internal static bool Draw(NpcQuestEntries.Entry entry, bool selected)
        {
            QuestMarkerStyle.Marker marker = QuestMarkerStyle.For(entry);
            bool ready = marker?.Priority == 3;
            string status = entry.Locked ? entry.LockedDescription : entry.Offer ? "Available" : ready ? "Ready to turn in" : "In progress";
            // The 42-pixel left padding keeps the text clear of the 24-pixel icon drawn 10 pixels
            // in from the row's edge.
            GUIStyle style = new GUIStyle(selected ? Veldador.UI.DialogTheme.Primary : Veldador.UI.DialogTheme.Tab)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = true, padding = new RectOffset(42, 12, 10, 10)
            };
            var label = new GUIContent(entry.Chain["title"]?.Value<string>() + "\n" + status);
            Rect rect = GUILayoutUtility.GetRect(label, style, GUILayout.MinHeight(54f), GUILayout.ExpandWidth(true));
            bool pressed = GUI.Button(rect, label, style);
            // The icon is centred vertically on the row, whatever height the wrapped label gives
            // it.
            Rect icon = new Rect(rect.x + 10f, rect.center.y - 12f, 24f, 24f);
            if (entry.Locked)
            {
                Lock(icon);
                return pressed;
            }
            GUIStyle glyph = new GUIStyle(Veldador.UI.DialogTheme.Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 24 };
            // Without a marker the glyph is an empty string in the muted colour.
            glyph.normal.textColor = marker != null ? marker.Color : Veldador.UI.DialogTheme.Muted;
            GUI.Label(icon, marker?.Symbol ?? "", glyph);
            return pressed;
        }

        /// <summary>
        /// Draws three rounded rectangles in order: a muted shackle, a gold body over it, and a
        /// base-coloured slot on top of the body.
        /// </summary>
        static void Lock(Rect rect)
        {
            GUI.DrawTexture(new Rect(rect.x + 6f, rect.y, 12f, 16f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Veldador.UI.DialogTheme.Muted, 2f, 6f);
            GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 10f, 20f, 14f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Veldador.UI.DialogTheme.Gold, 0f, 3f);
            GUI.DrawTexture(new Rect(rect.x + 10f, rect.y + 14f, 4f, 7f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Veldador.UI.DialogTheme.Base, 0f, 2f);
        }
    }
}
