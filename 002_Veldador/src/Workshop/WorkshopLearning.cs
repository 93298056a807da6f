/*
 * Renders a workshop lesson for one station and moves it through phases 0 to 3, where 3 means
 * learned. WorkshopLearning draws an info column and a content column from the panel's catalog
 * preset: phases below 2 show the preset artwork, and phase 2 shows a fitting board. The bottom
 * button calls Advance, which records the station, keeper identity and visit counter. It then
 * hands WorkshopLearningFlow a phase getter, a staleness check and a sender. The sender either
 * records local practice or sends a server command. The flow sends one command per phase step and
 * stops as soon as the phase does not rise by exactly one.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Veldador.UI;
namespace Veldador.Workshop
{
    internal sealed class WorkshopLearning
    {
        private readonly WorkshopPanel panel;
        private readonly WorkshopFitting fitting = new();
        private readonly WorkshopLearningFlow flow = new();
        /// <summary>
        /// Open and Cancel both increment this. Advance captures it and stops when it changes, and
        /// Open also uses it to build the fitting key "lesson:" + visit, so each opening starts
        /// with a freshly reset board.
        /// </summary>
        private int visit;
        public bool Working => flow.Working;
        public WorkshopLearning(WorkshopPanel owner) => panel = owner;
        public void Cancel() => visit++;
        public void Open() { visit++; fitting.Reset("lesson:" + visit); }
        /// <summary>
        /// Any station other than mechanical or restoration, occult included, falls back to the
        /// "attic-lantern" preset.
        /// </summary>
        internal static string Preset(string station) => station == "mechanical" ? "music" : station == "restoration" ? "watering" : "attic-lantern";
        internal static string Lesson(string station) => station == "mechanical" ? "Inspect the gear teeth, seat the spring, then fit the case without forcing it." : station == "restoration" ? "Inspect each surface, align the replacement part, then seal the joint." : station == "occult" ? "Inspect the lantern fittings, then match each supplied part to its place. This practice teaches you to use the Lapidary workbench." : "Disconnect the supply, check the fittings, then assemble the lantern safely.";

        public void Draw(Rect viewport, ref Vector2 scroll)
        {
            int phase = panel.Phase;
            var preset = panel.Catalog["presets"]?[Preset(panel.Station)] as JObject;
            scroll = Vector2.zero;
            // The info column takes 31% of the width, and the pieces column takes the rest after
            // an 18px gap, with 55px kept at the bottom for the action row; a 1000px viewport
            // gives 310px and 672px.
            float height = viewport.height - 55f, left = viewport.width * .31f; var info = new Rect(viewport.x, viewport.y, left, height); var pieces = new Rect(info.xMax + 18f, viewport.y, viewport.width - left - 18f, height);
            using (new GUILayout.AreaScope(info))
            {
                GUILayout.Label(WorkbenchNames.Name(panel.Station) + " · " + (phase < 2 ? "Know your tools" : "Practice"), DialogTheme.Heading);
                GUILayout.Label(Lesson(panel.Station), DialogTheme.Body);
                GUILayout.Label("Practice parts are supplied. No materials or coins required.", DialogTheme.Small);
                GUILayout.Space(8f);
                if (Working || panel.session.IsWorking) GUILayout.Label("Saving learning progress…", DialogTheme.Body); else if (panel.session.Online) GUILayout.Label(panel.session.Status, DialogTheme.Small); else GUILayout.Label("Local practice — learning is not saved.", DialogTheme.Small);
            }
            using (new GUILayout.AreaScope(pieces))
            {
                if (phase < 2)
                {
                    GUILayout.Label((string)preset?["title"] ?? "Practice repair", DialogTheme.Heading);
                    GUILayout.Label("Select a part, then its matching place on the object, or drag it into place.", DialogTheme.Body);
                    // The heading and instruction heights are subtracted so the artwork fills the
                    // remaining column height, never less than 40px.
                    float textHeight = DialogTheme.Heading.CalcHeight(new GUIContent((string)preset?["title"] ?? "Practice repair"), pieces.width) + DialogTheme.Body.CalcHeight(new GUIContent("Select a part, then its matching place on the object, or drag it into place."), pieces.width);
                    var image = GUILayoutUtility.GetRect(1f, Mathf.Max(40f, height - textHeight - 20f), GUILayout.ExpandWidth(true));
                    var texture = WorkshopRepairArtwork.Load(preset);
                    if (texture != null) GUI.DrawTexture(image, texture, ScaleMode.ScaleToFit);
                }
                else if (phase == 2)
                {
                    panel.ShowWorkAnimation();
                    // The column count is the number of 82px slots that fit, clamped to between 1
                    // and the part count; 672px gives 8 slots, so 5 parts use 5 columns, and 0
                    // parts still use 1.
                    int count = (preset?["parts"] as JArray)?.Count ?? 0, columns = Mathf.Clamp(Mathf.FloorToInt(pieces.width / 82f), 1, Mathf.Max(1, count));
                    // Each row is 66px tall, so 5 parts in 5 columns give 66px, and 0 parts give
                    // 0.
                    float boardHeight = Mathf.Ceil(count / (float)columns) * 66f;
                    float textHeight = Mathf.Max(44f, DialogTheme.Small.CalcHeight(new GUIContent((string)preset?["instructions"] ?? ""), pieces.width));
                    // This must use the same key that Open passed to Reset, or the board would not
                    // start from the reset state.
                    fitting.Draw(preset, "lesson:" + visit, pieces.width, Mathf.Max(40f, height - boardHeight - textHeight - 20f), false);
                }
            }
            // "Learn later" is forced clickable even when the surrounding GUI is disabled, then
            // the previous state is restored. Completion is allowed at once before phase 2 but
            // only after the fitting is complete in phase 2.
            var actions = new Rect(viewport.x, viewport.yMax - 40f, viewport.width, 36f); bool enabled = GUI.enabled; GUI.enabled = true; if (MooncraftTheme.Button(new Rect(actions.x, actions.y, 130f, 36f), "Learn later", true, false)) panel.Close(); GUI.enabled = enabled; bool canComplete = phase < 2 || fitting.IsComplete(preset);
            // Phases 0 and 1 target phase 2, and phase 2 targets 3. The returned Task is not
            // awaited; the flow's Working flag and this button's disabled state prevent a second
            // run.
            if (MooncraftTheme.Button(new Rect(actions.x + 142f, actions.y, actions.width - 142f, 36f), phase < 2 ? "Begin practice" : "Complete learning & open workbench", canComplete && !Working && !panel.session.IsWorking && !panel.session.Blocked, true)) Advance(phase < 2 ? 2 : 3);
        }
        private async System.Threading.Tasks.Task Advance(int destination)
        {
            // These values are copied now so the staleness check can tell if the panel switched
            // station or keeper, was reopened or cancelled, or the session became blocked while a
            // command was pending.
            var session = panel.session; string station = panel.Station, owner = panel.KeeperIdentity; int currentVisit = visit; bool online = session.Online;
            await flow.Advance(destination, () => panel.Phase, () => panel != null && visit == currentVisit && panel.Station == station && panel.KeeperIdentity == owner && !session.Blocked && (!online || session.Ready), async command =>
            {
                // Offline progress goes into panel.practice as the next phase. The flow then
                // requires panel.Phase to read back exactly before + 1, otherwise it stops.
                if (!online) { panel.practice[station] = panel.Phase + 1; return true; }
                // Online success means the session command returned a non-null result.
                return await session.Command(new JObject { ["station"] = station, ["command"] = command }, "workshop-command") != null;
            });
        }
    }

    internal sealed class WorkshopLearningFlow
    {
        public bool Working { get; private set; }
        internal static int Phase(JObject state, string station)
        {
            // A completed bench count above zero without a skills entry counts as phase 3. For
            // example, benches.mechanical = 2 with no workshopSkills.mechanical gives 3, and a
            // null state gives 0. The result is clamped to 0–3.
            var byStation = state?["benches"] as JObject; var skills = state?["workshopSkills"] as JObject; int complete = (int?)byStation?[station] ?? 0;
            return Math.Max(0, Math.Min(3, (int?)(skills?[station] as JObject)?["phase"] ?? (complete > 0 ? 3 : 0)));
        }
        internal async System.Threading.Tasks.Task Advance(int destination, Func<int> phase, Func<bool> current, Func<string, System.Threading.Tasks.Task<bool>> send)
        {
            // A call made while a run is active, or when the view is already stale, returns
            // without sending anything.
            if (Working || !current()) return; Working = true;
            try
            {
                while (current() && phase() < destination)
                {
                    // Phase 0 sends "accept", 1 sends "inspect", and 2 or above sends "practice";
                    // going from 0 to 3 sends all three in that order.
                    int before = phase(); string command = before == 0 ? "accept" : before == 1 ? "inspect" : "practice";
                    // Stopping when the phase did not land exactly one higher keeps the loop from
                    // resending commands against state it did not expect. The finally block clears
                    // Working on every exit path, including exceptions.
                    if (!await send(command) || !current() || phase() != before + 1) return;
                }
            }
            finally { Working = false; }
        }
    }
}
