/*
 * Draws the leatherworking tab with three jobs: curing a pelt, a black formal hat stored under
 * kind "vest", and a leather belt. Each frame it reads the chosen job's saved record from session
 * state at kind + "work". It then shows a start button, hands an unsaved belt to the recipes view,
 * or runs the current stage's input. Stage input stays local, as sliders or marks, until the stage
 * button sends it through panel.Command with the job id. That local input resets whenever the
 * panel identity built from kind, job id and stage changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Veldador.UI;
namespace Veldador.Workshop
{
    public sealed class WorkshopLeather
    {
        private readonly WorkshopPanel panel; private readonly WorkshopBench recipes; private int choice; private string identity; private float[] sliders;
        private readonly HashSet<int> marks = new(); private string message = "";
        public WorkshopLeather(WorkshopPanel owner) { panel = owner; recipes = new(owner); }
        public void Draw()
        {
            choice = WorkshopControllerGui.Toolbar(choice, new[] { "Cure a pelt", "Make black formal hat", "Make leather belt" }, DialogTheme.Tab);
            var state = panel.session.State; if (state == null) { GUILayout.Label("Sign in to load your Keeper’s materials and leatherworking progress."); return; }
            if (panel.Phase < 3) { GUILayout.Label("Complete the restoration introduction under Your craft skill first."); return; }
            // The toolbar index selects the kind, so choice 0 reads state["leatherwork"].
            string kind = new[] { "leather", "vest", "belt" }[choice], field = kind + "work"; var job = state[field] as JObject;
            // A belt with no saved job is started from the recipes view instead of this tab's
            // start button.
            if (kind == "belt" && job == null) { recipes.Recipes("leather-belt"); return; }
            if (kind == "vest" && !((bool?)state["vestPattern"] ?? false)) { GUILayout.Label("Complete A hide worth keeping, then speak to Jonas to learn this pattern."); return; }
            // The hat cost comes from leatherVest.cost in the Workshop/equipment resource. A belt
            // job saved with prepaid set needs no materials at all.
            var cost = kind == "leather" ? new JObject { ["pelt"] = 1 } : kind == "vest" ? JObject.Parse(Resources.Load<TextAsset>("Workshop/equipment").text)["leatherVest"]["cost"] as JObject : new JObject { ["deerHide"] = 1, ["fiber"] = 1, ["beltBuckle"] = 1 }; bool prepaid = kind == "belt" && ((bool?)job?["prepaid"] ?? false); if (prepaid) cost = new JObject();
            GUILayout.Label(prepaid ? "Materials already supplied for this saved job." : "Materials (have / need)", WorkshopPanel.Heading); WorkshopRequirements.Draw(state, cost);
            // Starting is only offered when no job exists and the materials are affordable;
            // GUI.enabled is restored afterwards so later controls are unaffected.
            if (job == null) { bool startEnabled = GUI.enabled; GUI.enabled &= WorkshopRequirements.CanAfford(state, cost); if (WorkshopControllerGui.LayoutButton(kind == "leather" ? "Prepare one wolf pelt" : "Begin black formal hat")) panel.Command(kind + "-start"); GUI.enabled = startEnabled; return; }
            // A new job or stage resets marks, message and sliders. The pelt gets 4 bindings, the
            // hat 2, and the belt 1, and every default lies outside its safe range, so each slider
            // must be moved.
            int stage = (int)job["stage"]; string stageIdentity = panel.Identity(kind + ":" + job["id"] + ":" + stage); if (identity != stageIdentity) { identity = stageIdentity; marks.Clear(); message = ""; sliders = kind == "leather" ? new[] { 20f, 35f, 80f, 90f } : kind == "vest" ? new[] { 20f, 80f } : new[] { 20f }; }
            GUILayout.Label($"Stage {stage + 1} / 3", WorkshopPanel.Heading);
            string board = kind == "leather" ? "hide" : "belt"; var texture = Resources.Load<Texture2D>(kind == "vest" ? "CompanionCoats/topHatSlot" : "Workshop/board-" + board); if (texture != null) GUI.DrawTexture(GUILayoutUtility.GetRect(700f, 180f, GUILayout.ExpandWidth(true)), texture, ScaleMode.ScaleToFit);
            // The slider stage is stage 1 for the pelt and stage 2 for the hat and belt.
            bool sliderStage = kind == "leather" ? stage == 1 : stage == 2; var command = new JObject { ["jobId"] = job["id"] }; bool valid; string commandName;
            if (sliderStage)
            {
                // The pelt's safe range is 55–65; the hat and belt use 45–55.
                int minimum = kind == "leather" ? 55 : 45, maximum = minimum + 10; GUILayout.Label($"Adjust every binding into the safe range: {minimum}–{maximum}.", WorkshopPanel.Paragraph);
                for (int i = 0; i < sliders.Length; i++) { sliders[i] = Mathf.Round(WorkshopControllerGui.LayoutSlider(sliders[i], 0f, 100f)); GUILayout.Label($"Binding {i + 1}: {sliders[i]} · {(sliders[i] < minimum ? "Too loose" : sliders[i] > maximum ? "Too tight" : "Ready")}"); }
                // The belt sends one int under "fit", while the other kinds send an int array. The
                // pelt's command is "leather-stretch", and the hat and belt send kind + "-finish",
                // since their slider stage is the last one.
                valid = sliders.All(v => v >= minimum && v <= maximum); command[kind == "leather" ? "tension" : kind == "vest" ? "straps" : "fit"] = kind == "belt" ? (JToken)(int)sliders[0] : new JArray(sliders.Select(v => (int)v)); commandName = kind + (kind == "leather" ? "-stretch" : "-finish");
            }
            else
            {
                // There are 3 pelt patches and 3 first-stage cuts, and 6 stitches on later hat and
                // belt stages.
                int count = kind == "leather" || stage == 0 ? 3 : 6;
                var labels = kind == "leather" ? Enumerable.Range(1, 3).Select(i => (stage == 0 ? "Scrape" : "Oil") + " patch " + i).ToArray() : stage == 0 ? (kind == "vest" ? new[] { "Crown", "Brim", "Hatband" } : new[] { "Cut the length", "Trim the tip", "Punch the holes" }) : Enumerable.Range(1, 6).Select(i => "Stitch " + i).ToArray();
                GUILayout.Label(kind == "leather" ? "Work on each marked patch." : "Follow the numbered marks in order. A wrong mark costs no materials.", WorkshopPanel.Paragraph);
                // Pelt patches may be done in any order. Other marks are accepted only when i
                // equals the count already marked, so they must go 1, 2, 3 in sequence, and
                // repeated or skipped clicks just set the hint.
                for (int i = 0; i < count; i++) if (WorkshopControllerGui.LayoutButton($"{i + 1}. {labels[i]}" + (marks.Contains(i) ? " ✓" : ""))) { if (kind == "leather" || marks.Count == i) marks.Add(i); else message = $"Follow mark {marks.Count + 1} next."; }
                // Marks are sent sorted. Pelt stage 0 sends "leather-clean" and its stage 2 sends
                // "leather-finish"; the hat and belt send "-cut" at stage 0 and "-stitch" at stage
                // 1.
                GUILayout.Label(message); valid = marks.Count == count; command[kind == "leather" ? "spots" : "marks"] = new JArray(marks.OrderBy(i => i)); commandName = kind + (kind == "leather" ? stage == 0 ? "-clean" : "-finish" : stage == 0 ? "-cut" : "-stitch");
            }
            if (stage == 2) WorkshopRequirements.ShortageLabel(WorkshopRequirements.Missing(state, cost));
            // The final stage checks affordability again, since materials are needed on finishing
            // as well as at start.
            bool wasEnabled = GUI.enabled; GUI.enabled &= valid && (stage != 2 || WorkshopRequirements.CanAfford(state, cost)); if (WorkshopControllerGui.LayoutButton(stage == 2 ? "Finish · receive crafted item" : "Complete stage", GUILayout.Height(34f))) panel.Command(commandName, command); GUI.enabled = wasEnabled;
        }
    }
}
