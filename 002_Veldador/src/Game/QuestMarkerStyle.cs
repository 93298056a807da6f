/*
 * Decides which quest marker an NPC or a hunted animal shows, and draws enemy markers and hover
 * tooltips. For turns one quest entry into a marker with a symbol, status and priority. World
 * keeps only offers, tracked quests and quests ready to turn in. Npc merges all of an NPC's
 * entries into one marker with an optional secondary and a combined tooltip. CachedNpc memoises
 * those results per catalog object and per tracked quest id. Enemy finds the chain named by the
 * animal's habitat and draws its hunt marker, distance label and tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    internal static class QuestMarkerStyle
    {
        /// <summary>
        /// Secondary holds a second marker drawn in the corner of this one; Priority and
        /// CategoryRank drive the ordering in Npc.
        /// </summary>
        internal sealed class Marker { public string Symbol, Status, Tooltip; public Color Color; public int Priority, CategoryRank; public Marker Secondary; }

        /// <summary>
        /// Tracked records which tracked quest id the cached Values were built for.
        /// </summary>
        private sealed class NpcMarkers { internal string Tracked; internal readonly Dictionary<string, Marker> Values = new Dictionary<string, Marker>(); }
        /// <summary>
        /// Weak keys let cache entries go away along with their catalog object.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JObject, NpcMarkers> npcMarkers = new System.Runtime.CompilerServices.ConditionalWeakTable<JObject, NpcMarkers>();
        internal static Marker CachedNpc(JObject catalog, string id, string trackedId)
        {
            if (catalog == null) return null;
            var cache = npcMarkers.GetValue(catalog, _ => new NpcMarkers());
            // Changing the tracked quest changes priorities, so all cached markers for this
            // catalog are dropped.
            if (cache.Tracked != trackedId) { cache.Values.Clear(); cache.Tracked = trackedId; }
            // Null ids use a sentinel key, because Dictionary does not accept null keys.
            var key = id ?? "\0";
            // The same Marker instance is returned on later calls, including any Secondary and
            // Tooltip that Npc set on it.
            if (!cache.Values.TryGetValue(key, out var marker)) cache.Values[key] = marker = Npc(catalog, id, trackedId);
            return marker;
        }

        // Explicit wire category wins. The legacy repeatable flag is accepted
        // so an older chain cannot lose its map colour.
        internal static string Category(JObject chain)
        {
            // Only the four known categories are taken from markerType; anything else falls back
            // to the repeatable flag.
            var explicitCategory = (string)chain["markerType"];
            if (explicitCategory == "campaign" || explicitCategory == "regular" || explicitCategory == "repeatable" || explicitCategory == "special") return explicitCategory;
            return (bool?)chain["repeatable"] == true ? "repeatable" : "regular";
        }

        internal static Color Tint(JObject chain)
        {
            var category = Category(chain);
            if (category == "campaign") return new Color32(255, 227, 79, 255);
            if (category == "special") return new Color32(208, 174, 255, 255);
            if (category == "regular") return new Color32(128, 255, 193, 255);
            if (category == "repeatable") return new Color32(131, 213, 255, 255);
            return new Color32(128, 255, 193, 255);
        }

        internal static Marker For(NpcQuestEntries.Entry entry)
        {
            // There is no marker without a step, for locked quests, for abandoned quests, or for
            // complete quests unless a restart is allowed.
            if (entry.Step == null || entry.Locked || ((bool?)(entry.Chain["progress"] as JObject)?["complete"] == true && !entry.Restart) || (bool?)(entry.Chain["progress"] as JObject)?["abandoned"] == true) return null;
            // objectiveBlocker takes precedence over blocker.
            var blocker = (string)(entry.Step?["objectiveBlocker"] ?? entry.Step?["blocker"]);
            var ready = QuestPriority.Ready(entry);
            // An offer outranks readiness, so an offered quest shows "!" even if it would count as
            // ready.
            var status = entry.Offer ? "Available" : ready ? "Ready to turn in" : "In progress";
            var symbol = entry.Offer ? "!" : ready ? "?" : "◇";
            // Priority is 3 for ready, 2 for offers and 1 otherwise; a blocker line is appended
            // only for quests that are not offers.
            return new Marker { Symbol = symbol, Status = status, Priority = ready ? 3 : entry.Offer ? 2 : 1, CategoryRank = QuestPriority.Rank(entry.Chain), Color = Tint(entry.Chain), Tooltip = (string)entry.Chain["title"] + " — " + status + (!entry.Offer && !string.IsNullOrEmpty(blocker) ? "\n" + blocker : "") };
        }

        internal static Marker World(NpcQuestEntries.Entry entry) => World(entry, KeeperHud.TrackedQuestId);

        // Only offers, the tracked quest and quests ready to turn in get a world
        // marker; the tracked quest is raised above the others.
        internal static Marker World(NpcQuestEntries.Entry entry, string trackedId)
        {
            var marker = For(entry);
            if (marker == null) return null;
            // A quest counts as tracked only when a non-empty tracked id matches the chain id.
            var tracked = !string.IsNullOrEmpty(trackedId) && (string)entry.Chain["id"] == trackedId;
            if (!entry.Offer && !tracked && !QuestPriority.Ready(entry)) return null;
            // The +3 lifts a tracked in-progress quest to 4, above an untracked ready quest at 3;
            // a tracked ready quest reaches 6.
            if (tracked && !entry.Offer) marker.Priority += 3;
            return marker;
        }

        // A rank-0 offer or turn-in mark wins; a rank-1 alternative is kept as the
        // secondary mark in the lower-right corner.
        internal static Marker Npc(JObject catalog, string id) => CachedNpc(catalog, id, KeeperHud.TrackedQuestId);
        internal static Marker Npc(JObject catalog, string id, string trackedId)
        {
            // Entries tied to a workbench station are left out. The order is "?" first, then lower
            // CategoryRank, then higher Priority.
            var marks = NpcQuestEntries.For(catalog, id).Where(e => string.IsNullOrEmpty(WorkbenchQuestMarkers.Station(e))).Select(e => World(e, trackedId)).Where(m => m != null).OrderByDescending(m => m.Symbol == "?").ThenBy(m => m.CategoryRank).ThenByDescending(m => m.Priority).ToList();
            // The first rank-0 offer or turn-in in the sorted list wins over other marks.
            var friendly = marks.FirstOrDefault(m => m.CategoryRank == 0 && (m.Symbol == "!" || m.Symbol == "?"));
            var best = friendly ?? marks.FirstOrDefault();
            // A secondary is looked for only when a rank-0 friendly mark won.
            if (friendly != null) best.Secondary = marks.FirstOrDefault(m => m.CategoryRank == 1 && (m.Symbol == "!" || m.Symbol == "?"));
            // The tooltip lists every distinct tooltip, separated by a blank line, so hovering
            // shows all of the NPC's quests.
            if (best != null) best.Tooltip = string.Join("\n\n", marks.Select(m => m.Tooltip).Distinct());
            return best;
        }

        internal static void Enemy(Rect rect, WildlifeActor animal)
        {
            // With no session or no chains, the loop runs over an empty array and nothing is
            // drawn.
            foreach (var chainToken in (GameFlow.Current?.session.Quests?["chains"] as JArray) ?? new JArray())
            {
                if ((string)chainToken["id"] != (string)animal.Habitat.Data["questId"]) continue;
                var chain = chainToken as JObject;
                // Uses the chain's first hunt step; the entry is built with Offer and Locked left
                // false.
                var step = (chain?["steps"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["type"] == "hunt");
                if (step == null) continue;
                var entry = new NpcQuestEntries.Entry { Chain = chain, Step = step };
                var marker = World(entry);
                if (marker == null) continue;
                var style = new GUIStyle(HudArt.Label(20, false, true, TextAnchor.MiddleCenter));
                QuestMarkerGlyph.Draw(rect, marker.Symbol, marker.Color, style);
                QuestMarkerDistance.Draw(rect, marker, animal.transform.position);
                Tooltip(rect, marker.Tooltip);
                // Only the first matching chain is drawn.
                return;
            }
        }

        internal static void Tooltip(Rect hit, string text)
        {
            if (!hit.Contains(Event.current.mousePosition) || string.IsNullOrEmpty(text)) return;
            var old = GUI.matrix;
            var depth = GUI.depth;
            // With the identity matrix, the tooltip is placed in screen pixels whatever scaling
            // the caller set; depth -200 puts it above other GUI.
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = -200;
            var style = new GUIStyle(DialogTheme.Body) { padding = new RectOffset(12, 12, 10, 10) };
            // Width is 320 or the screen width less 24, whichever is smaller; the box sits 12 from
            // the right edge and 96 above the bottom.
            float w = Mathf.Min(320, Screen.width - 24), h = style.CalcHeight(new GUIContent(text), w);
            var r = new Rect(Screen.width - w - 12, Screen.height - h - 96, w, h);
            GUI.Box(r, GUIContent.none, DialogTheme.Panel);
            GUI.Label(r, text, style);
            GUI.matrix = old;
            GUI.depth = depth;
        }
    }
}
