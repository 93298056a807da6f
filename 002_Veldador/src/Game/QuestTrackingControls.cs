/*
 * Draws the tracked-quest list in the HUD and the track controls in the quest journal, and defines
 * QuestTrackingSelection, a list of tracked quest ids with one of them highlighted. The selection
 * holds up to Limit ids plus an excluded set of ids the player untracked, so that Reconcile does
 * not add them back automatically. Reconcile drops ids whose chains are no longer active and fills
 * free slots from the remaining active chains; Serialize and Restore carry that state through
 * JSON. The HUD controls change tracking through the model's TrackQuest and UntrackQuest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static UnityEngine.GUILayout;
namespace Veldador.Game;

internal static class QuestTrackingControls
{
    private static GUIStyle selectedStyle, normalStyle;

    /// <summary>
    /// Both styles are built once on first use; the highlighted row uses the primary look.
    /// </summary>
    private static GUIStyle RowStyle(bool selected)
    {
        if (normalStyle == null)
        {
            normalStyle = MakeRowStyle(DialogTheme.Tab);
            selectedStyle = MakeRowStyle(DialogTheme.Primary);
        }
        return selected ? selectedStyle : normalStyle;
    }

    /// <summary>
    /// A left padding of 24 leaves room for the marker glyph drawn over the row.
    /// </summary>
    private static GUIStyle MakeRowStyle(GUIStyle source) => new(source)
    {
        fontSize = 11, alignment = TextAnchor.MiddleLeft, wordWrap = false,
        clipping = TextClipping.Clip, padding = new RectOffset(24, 6, 2, 2),
        fixedWidth = 0, fixedHeight = 0, overflow = new RectOffset()
    };

    internal static float Height(HudSnapshot model) => model.Tracking.Ids.Count * 28;

    internal static void Draw(Rect area, HudSnapshot model)
    {
        // 8 inset on each side.
        area.xMin += 8; area.xMax -= 8;
        int row = 0;
        // Tracked ids are resolved to their chain objects, unmatched ids are dropped, and the rest
        // are sorted by QuestPriority.Ordered; ToArray takes a snapshot before the loop, so clicks
        // that change tracking do not disturb the enumeration.
        foreach (JObject chain in QuestPriority.Ordered(model.Tracking.Ids
                     .Select(id => model.Chains.OfType<JObject>().FirstOrDefault(c => (string)c["id"] == id))
                     .Where(c => c != null)).ToArray())
        {
            string id = (string)chain["id"];
            string title = (string)chain?["title"] ?? id;
            bool highlighted = model.Tracking.Highlighted == id;
            GUIStyle style = RowStyle(highlighted);
            // Rows are 25 tall on a 28 pitch, leaving 27 on the right for the untrack button (24
            // wide plus a 3 gap).
            var full = new Rect(area.x, area.y + row++ * 28, area.width - 27, 25);
            if (GUI.Button(full, new GUIContent(title, title + " — click to highlight and show markers"), style))
                model.TrackQuest(id);
            // Drawn after the button so it shows on top: ? when the chain is ready, a filled
            // diamond for the highlighted quest, a hollow one otherwise.
            QuestMarkerGlyph.Draw(new Rect(full.x + 4, full.y + 2, 16, full.height - 4),
                QuestPriority.Ready(chain) ? "?" : highlighted ? "◆" : "◇",
                chain != null ? QuestMarkerStyle.Tint(chain) : DialogTheme.Muted,
                HudArt.Label(14, false, true, TextAnchor.MiddleCenter));
            if (GUI.Button(new Rect(full.xMax + 3, full.y, 24, 25), new GUIContent("×", "Stop tracking " + title), DialogTheme.Tab))
                model.UntrackQuest(id);
        }
    }

    /// <summary>
    /// Shows the journal footer for an active chain and applies its result: 2 tracks, 3 untracks,
    /// and true is returned only for 1.
    /// </summary>
    internal static bool Journal(JObject chain, HudSnapshot model)
    {
        if (!QuestTrackingSelection.Active(chain)) return false;
        string id = JournalEntries.Key(chain);
        bool tracked = model.Tracking.Contains(id);
        // Full applies only to a quest not yet tracked once the limit is reached.
        bool full = !tracked && model.Tracking.Ids.Count >= QuestTrackingSelection.Limit;
        int action = QuestJournalFooter.Normal(tracked, model.Tracking.Highlighted == id, full, model.Tracking.Ids.Count);
        if (action == 2) model.TrackQuest(id);
        if (action == 3) model.UntrackQuest(id);
        return action == 1;
    }
}

public sealed class QuestTrackingSelection
{
    public const int Limit = 5;
    private readonly List<string> ids = [];
    /// <summary>
    /// Ids the player removed; Reconcile skips them when filling, and Track clears them.
    /// </summary>
    private readonly HashSet<string> excluded = [];
    private bool initialized;
    public IReadOnlyList<string> Ids => ids;
    public string Highlighted { get; private set; }
    public bool Contains(string id) => ids.Contains(id);

    public bool Track(string id)
    {
        // Empty ids are rejected, and a new id is added only while fewer than Limit are tracked;
        // an id already tracked always succeeds and just becomes highlighted.
        if (string.IsNullOrEmpty(id) || !Contains(id) && ids.Count >= Limit) return false;
        if (!Contains(id)) ids.Add(id);
        excluded.Remove(id); Highlighted = id; initialized = true; return true;
    }

    /// <summary>
    /// The removed id is marked excluded so auto-fill won't restore it; if it was highlighted, the
    /// first remaining id takes over, or null when none remain.
    /// </summary>
    public void Remove(string id)
    {
        if (!string.IsNullOrEmpty(id)) excluded.Add(id);
        ids.Remove(id);
        if (Highlighted == id) Highlighted = ids.FirstOrDefault();
        initialized = true;
    }

    /// <summary>
    /// Active means a progress object that is neither complete nor abandoned, plus at least one
    /// step.
    /// </summary>
    public static bool Active(JToken chain)
    {
        JObject progress = chain?["progress"] as JObject;
        return progress != null && (bool?)progress["complete"] != true && (bool?)progress["abandoned"] != true
            && chain?["steps"] != null && chain["steps"].Any();
    }

    public void Reconcile(JArray chains, Func<IEnumerable<JObject>, IEnumerable<JObject>> order = null)
    {
        var active = chains.OfType<JObject>().Where(Active).Where(c => !string.IsNullOrEmpty((string)c["id"])).ToList();
        var activeIds = new HashSet<string>(active.Select(c => (string)c["id"]));
        // Ids and exclusions for chains that ended or vanished are dropped, so a quest that later
        // becomes active again can be auto-tracked.
        ids.RemoveAll(id => !activeIds.Contains(id)); excluded.RemoveWhere(id => !activeIds.Contains(id));
        if (ids.Count < Limit)
        {
            IEnumerable<JObject> candidates = active.Where(c => !Contains((string)c["id"]) && !excluded.Contains((string)c["id"]));
            // The optional order decides which candidates fill free slots first; without it, array
            // order is used.
            if (order != null) candidates = order(candidates);
            foreach (JObject chain in candidates)
            {
                if (ids.Count >= Limit) break;
                string id = (string)chain["id"]; if (!Contains(id)) ids.Add(id);
            }
        }
        // Keeps the highlight while it is still tracked, else moves it to the first id.
        if (!Contains(Highlighted)) Highlighted = ids.FirstOrDefault();
        initialized = true;
    }

    /// <summary>
    /// Excluded ids are sorted so the output does not depend on HashSet order.
    /// </summary>
    public string Serialize() => new JObject { ["ids"] = new JArray(ids), ["highlighted"] = Highlighted,
        ["excluded"] = new JArray(excluded.OrderBy(id => id)),
        ["initialized"] = initialized }.ToString(Newtonsoft.Json.Formatting.None);

    public void Restore(string json)
    {
        // State is reset first, so empty input leaves an empty, uninitialized selection.
        ids.Clear(); excluded.Clear(); Highlighted = null; initialized = false;
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var data = JObject.Parse(json);
            foreach (string id in ((data["ids"] as JArray) ?? []).Values<string>())
                if (!string.IsNullOrEmpty(id) && !ids.Contains(id) && ids.Count < Limit) ids.Add(id);
            foreach (string id in ((data["excluded"] as JArray) ?? []).Values<string>())
                if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) excluded.Add(id);
            Highlighted = (string)data["highlighted"]; if (!Contains(Highlighted)) Highlighted = ids.FirstOrDefault();
            // A missing initialized flag counts as true.
            initialized = (bool?)data["initialized"] ?? true;
        }
        catch (Newtonsoft.Json.JsonException) { ids.Clear(); excluded.Clear(); Highlighted = null; }
    }
}
