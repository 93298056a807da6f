/*
 * Draws the workshop repairs tab: a scrollable list of the current station's repair jobs, beside a
 * detail view with instructions, the fitting board and a finish button. State changes happen only
 * during the Layout event, so the controls stay identical between Layout and Repaint. Clicks are
 * queued in pending and applied on the next Layout. Endpoint, account, town and slot form a
 * context key, and any change to it clears jobs, selection and scroll state. Finishing sends the
 * job's advance command through the session.
 */
using System.Linq;
using Veldador.Game;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    public sealed class WorkshopRepairs
    {
        readonly WorkshopPanel panel;
        readonly WorkshopRepairJobs jobs = new WorkshopRepairJobs();
        readonly HudSnapshot materials = new HudSnapshot();
        Vector2 listScroll, detailScroll, repairScroll; float repairViewHeight;
        JObject account, snapshot; string context, pending, shown;
        public WorkshopRepairs(WorkshopPanel owner) { panel = owner; }
        public void Draw(float width)
        {
            var session = panel.session;
            // Offline, all drafts are dropped, so none carry over into a later sign-in.
            if (!session.Online) { jobs.Clear(); GUILayout.Label("Sign in to load your Keeper’s quest repairs.", DialogTheme.Body); return; }
            // IMGUI expects the same controls in Layout and Repaint, and changing the job list
            // between them would break that. That is why every mutation sits inside this block.
            if (Event.current.type == EventType.Layout)
            {
                string owner = session.endpoint + ":" + session.Account?["id"] + ":" + session.SelectedTownId + ":" + session.SelectedSlot;
                // Account is compared by reference, so a re-fetched account object also resets the
                // tab.
                if (account != session.Account || context != owner) { jobs.Clear(); account = session.Account; context = owner; snapshot = null; pending = shown = null; }
                // Refreshes when a new Quests object arrives, or when the current selection does
                // not belong to the panel's station.
                if (snapshot != session.Quests || jobs.Selected(panel.Station)?.Station != panel.Station)
                { jobs.Refresh(owner, session.Quests, panel.Station, panel.Catalog); snapshot = session.Quests; }
                // A click recorded on an earlier event is applied here, before this frame's layout
                // begins.
                if (pending != null) { jobs.Select(panel.Station, pending); pending = null; }
                string selectedId = jobs.Selected(panel.Station)?.Id;
                // Scroll positions reset only when the displayed job changes.
                if (shown != selectedId) { shown = selectedId; detailScroll = repairScroll = Vector2.zero; }
                materials.Refresh(session);
            }
            if (jobs.Jobs.Count == 0) { GUILayout.Label("No current repairs at this bench. Accept a request or complete its preceding quest steps to add a job here.", DialogTheme.Body); return; }
            // Example: a width of 800 gives 208, 500 clamps up to 170, and 1000 clamps down to
            // 220.
            float listWidth = Mathf.Clamp(width * 0.26f, 170f, 220f);
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            GUILayout.BeginVertical(GUILayout.Width(listWidth));
            // reveal is read before the list is drawn and passed to RevealCurrent once the scroll
            // view closes.
            GUILayout.Label("YOUR REPAIRS · " + jobs.Jobs.Count, DialogTheme.Eyebrow); int reveal = QuestControllerActions.Position;
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.ExpandHeight(true));
            var selected = jobs.Selected(panel.Station);
            foreach (var job in jobs.Jobs)
            {
                var tile = new GUIStyle(job == selected ? DialogTheme.SelectedTile : DialogTheme.Tile)
                { alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = false, padding = new RectOffset(10, 10, 9, 9), fontSize = 13 };
                // Status priority is: introduction phase, then blocker, then complete fitting,
                // then fitted count, and otherwise ready.
                string status = panel.Phase < 3 ? "Introduction required" : job.Blocker.Length > 0 ? job.Blocker
                    : job.Fitting.IsComplete(job.Activity) ? "Ready to finish" : job.Fitting.FittedCount > 0 ? job.Fitting.FittedCount + " parts fitted" : "Ready to repair";
                // Sets pending instead of selecting directly, so the change waits for the next
                // Layout event.
                if (WorkshopControllerGui.LayoutButton(job.Title + "\n" + status, tile, GUILayout.MinHeight(64f))) pending = job.Id;
            }
            GUILayout.EndScrollView();
            QuestControllerActions.RevealCurrent(ref listScroll, GUILayoutUtility.GetLastRect().size, reveal);
            GUILayout.Label("Switch jobs freely. Fitted parts stay in place during this session.", DialogTheme.Small);
            GUILayout.EndVertical(); GUILayout.Space(12f); GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // The detail column gets what remains after the list and the 12-pixel gap, and never
            // less than 100.
            DrawDetail(selected, Mathf.Max(100f, width - listWidth - 12f));
            GUILayout.EndVertical(); GUILayout.EndHorizontal();
        }
        void DrawDetail(WorkshopRepairJobs.Job job, float width)
        {
            if (job == null) return;
            GUILayout.Label(job.Title, DialogTheme.Heading);
            if (!string.IsNullOrWhiteSpace((string)job.Step["text"])) GUILayout.Label((string)job.Step["text"], DialogTheme.Body);
            // Two equal columns share the width left after the 12-pixel gap between them.
            GUILayout.Space(6f); float columns = (width - 12f) * 0.5f;
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            GUILayout.BeginVertical(GUILayout.Width(columns), GUILayout.ExpandHeight(true));
            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.ExpandHeight(true));
            DrawInstructions(job);
            GUILayout.EndScrollView(); ShardTooltip.Restrict(GUILayoutUtility.GetLastRect()); GUILayout.EndVertical(); GUILayout.Space(12f);
            GUILayout.BeginVertical(GUILayout.Width(columns), GUILayout.ExpandHeight(true)); int reveal = QuestControllerActions.Position;
            repairScroll = GUILayout.BeginScrollView(repairScroll, GUILayout.ExpandHeight(true));
            if (panel.Phase >= 3)
            {
                panel.ShowWorkAnimation();
                float viewport = Mathf.Max(100f, columns - 18f); var parts = job.Activity?["parts"] as JArray;
                int count = parts?.Count ?? 0;
                // Example: a viewport of 300 gives floor(300/82) = 3 columns, capped by the part
                // count. With 7 parts there are ceil(7/3) = 3 rows, so sourceHeight is 198.
                int columnsCount = Mathf.Clamp(Mathf.FloorToInt(viewport / 82f), 1, Mathf.Max(1, count));
                float sourceHeight = Mathf.Ceil(count / (float)columnsCount) * 66f;
                // Uses the previous repaint's scroll-view height minus the parts tray and 54
                // pixels. Until a repaint has recorded a height, it uses the viewport width
                // instead. The result is kept between min(220, viewport) and viewport.
                float viewHeight = Mathf.Clamp(repairViewHeight > 0f ? repairViewHeight - sourceHeight - 54f : viewport,
                    Mathf.Min(220f, viewport), viewport);
                job.Fitting.Draw(job.Activity, job.Definition, viewport, viewHeight, true);
            }
            GUILayout.EndScrollView(); QuestControllerActions.RevealCurrent(ref repairScroll, GUILayoutUtility.GetLastRect().size, reveal);
            // The last rect is only valid during Repaint; the height is stored for the next
            // frame's board sizing.
            if (Event.current.type == EventType.Repaint) repairViewHeight = GUILayoutUtility.GetLastRect().height;
            DrawFinish(job); GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        void DrawInstructions(WorkshopRepairJobs.Job job)
        {
            QuestBriefing.Draw(job.Step, null);
            if (job.Step["needs"] is JObject needs && needs.Count > 0) QuestMaterialCards.Draw(materials, job.Step, needs, 100f, true);
            else GUILayout.Label("No materials required.", DialogTheme.Small);
            if (panel.Phase < 3) GUILayout.Label("Complete the Craft skill introduction first.", DialogTheme.Body);
            else if (job.Blocker.Length > 0) GUILayout.Label(job.Blocker, DialogTheme.Body);
        }
        void DrawFinish(WorkshopRepairJobs.Job job)
        {
            if (job == null || panel.Phase < 3) return;
            // Counts come from the quest-aware material snapshot for this step rather than from
            // the raw inventory lookup.
            string shortage = WorkshopRequirements.Missing(panel.session.State, job.Step["needs"] as JObject, key => materials.QuestCount(job.Step, key));
            WorkshopRequirements.ShortageLabel(shortage);
            bool wasEnabled = GUI.enabled;
            GUILayout.BeginHorizontal(); GUILayout.Label(job.Fitting.FittedCount + " / " + ((job.Activity?["parts"] as JArray)?.Count ?? 0) + " parts fitted",
                DialogTheme.Small, GUILayout.ExpandWidth(true));
            // &= keeps any outer disabled state. The button also needs complete fitting, no
            // blocker and no shortage.
            GUI.enabled &= job.Fitting.IsComplete(job.Activity) && job.Blocker.Length == 0 && shortage.Length == 0;
            if (WorkshopControllerGui.LayoutButton("Finish repair", DialogTheme.Primary, GUILayout.Width(132f), GUILayout.Height(32f)))
                panel.session.Command(job.Command(), "quest-command");
            GUI.enabled = wasEnabled; GUILayout.EndHorizontal();
        }
    }
}
