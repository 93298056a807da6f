/*
 * Draws the graphics settings page with IMGUI and edits a draft copy of the saved options until
 * the player applies it. A preset button replaces the whole draft, while any slider, choice or
 * effects change marks the draft Custom; both set pending. ApplyPending saves the draft through
 * GraphicsPreferences and reloads it from the validated result. The HUD and background toggles
 * skip the draft and save at once. Draw returns true when a test has started, so the caller can
 * close the panel.
 */
using Veldador.UI;
using UnityEngine;

namespace Veldador.Game
{
    public sealed class GraphicsSettingsPanel
    {
        /// <summary>
        /// draft stays null until the first Draw, and pending marks edits that have not been saved
        /// yet.
        /// </summary>
        private GraphicsOptions draft; private bool pending; private string notice = "Choose a preset, then Apply graphics or Done. Saved on this computer only.";
        public void ApplyPending()
        {
            if (!pending || draft == null) { return; }
            GraphicsPreferences.Save(draft);
            // Reloading picks up the clamping done by Validate, so the sliders show the stored
            // values.
            draft = GraphicsPreferences.Current;
            pending = false;
            notice = "Graphics applied and saved on this computer.";
        }
        public bool Draw()
        {
            if (draft == null) { draft = GraphicsPreferences.Current; }
            GUILayout.Label("Graphics and performance", DialogTheme.Heading);
            GUILayout.Label("Low is designed for integrated graphics. World resolution changes keep HUD text sharp.", DialogTheme.Body);
            GUILayout.BeginHorizontal();
            // The highlighted button follows the draft's preset name, so once the draft becomes
            // Custom no button is highlighted.
            foreach (var preset in new[] { "Low", "Balanced", "High" }) { if (GUILayout.Button(preset, draft.preset == preset ? DialogTheme.Primary : DialogTheme.Tab, GUILayout.Height(32))) { draft = GraphicsPreferences.Preset(preset); pending = true; } }
            GUILayout.EndHorizontal();
            // Applied reads the saved options, so it differs from Selected while changes are
            // pending.
            GUILayout.Label("Selected: " + draft.preset + " • Applied: " + GraphicsPreferences.Current.preset, DialogTheme.Small);
            bool changed = false;
            changed |= Slider("World resolution", ref draft.renderScale, .50f, 1f, true);
            changed |= Slider("View distance (metres)", ref draft.viewDistance, 80f, 120f);
            changed |= Slider("Vegetation density", ref draft.vegetation, 0f, 1f, true);
            changed |= Slider("Distant model detail", ref draft.lod, .4f, 2f);
            changed |= Choice("Frame-rate limit", ref draft.frameLimit, new[] { 30, 60, 120, -1 }, new[] { "30", "60", "120", "Unlimited" });
            changed |= Choice("Shadows", ref draft.shadows, new[] { 0, 1, 2 }, new[] { "Off", "Low", "High" });
            // The values run from 2 down to 0 because a higher mipmap limit drops more texture
            // levels; 0 means full resolution.
            changed |= Choice("Texture detail", ref draft.textures, new[] { 2, 1, 0 }, new[] { "Low", "Medium", "Full" });
            var effects = DialogCheckbox.Layout(draft.effects, "Ambient occlusion, HDR and camera post effects");
            if (effects != draft.effects)
            {
                draft.effects = effects;
                changed = true;
            }
            // Any edit renames the draft Custom, even if its values still match a preset.
            if (changed) { draft.preset = "Custom"; pending = true; }
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply graphics", DialogTheme.Primary, GUILayout.Height(36))) { ApplyPending(); }
            // Undo discards only the draft and leaves the saved and applied options unchanged.
            if (GUILayout.Button("Undo unapplied changes", DialogTheme.Tab, GUILayout.Height(36))) { draft = GraphicsPreferences.Current; pending = false; notice = "Restored the applied settings."; }
            GUILayout.EndHorizontal();
            GUILayout.Label(notice, DialogTheme.Small);
            if (!string.IsNullOrEmpty(GraphicsRuntime.Status)) { GUILayout.Label(GraphicsRuntime.Status, DialogTheme.Small); }
            GUILayout.Space(12); GUILayout.Label("Window behavior", DialogTheme.Heading);
            // The FPS and coordinate toggles write straight to PlayerPrefs through their setters,
            // outside the draft and Undo.
            var showFps = GraphicsPreferences.ShowFps; var fpsAfterToggle = DialogCheckbox.Layout(showFps, "Show FPS counter"); if (fpsAfterToggle != showFps) { GraphicsPreferences.ShowFps = fpsAfterToggle; }
            var showCoordinates = GraphicsPreferences.ShowCoordinates; var coordinatesAfterToggle = DialogCheckbox.Layout(showCoordinates, "Show minimap coordinates"); if (coordinatesAfterToggle != showCoordinates) { GraphicsPreferences.ShowCoordinates = !showCoordinates; }
            var background = BackgroundExecution.Enabled;
            var backgroundAfterToggle = DialogCheckbox.Layout(background, "Run in background (recommended)");
            if (backgroundAfterToggle != background) { BackgroundExecution.SetEnabled(backgroundAfterToggle); }
            GUILayout.Label("Applies immediately and saves on this computer. Keep the game and town updates running when you switch windows. Combat continues while you are away.", DialogTheme.Small);
            if (!backgroundAfterToggle) { GUILayout.Label("With this off, switching windows can pause your game updates and make your Keeper disappear from other players until you return.", DialogTheme.Small); }
            GUILayout.Space(12);
            GUILayout.Label("Performance test", DialogTheme.Heading);
            GUILayout.Label("One guided minute after 2 seconds of warm-up: stand still, keyboard + right mouse, then both mouse buttons. Stay in the same small area and follow the on-screen prompts.", DialogTheme.Body);
            GUILayout.Label(GraphicsDiagnostics.Summary, DialogTheme.Body);
            GUILayout.BeginHorizontal(); bool closePanel = false;
            // ApplyPending runs before Begin because saving raises Changed, and
            // GraphicsRuntime.Apply then cancels any running test; in the reverse order the new
            // test would stop at once.
            if (GUILayout.Button(GraphicsDiagnostics.Running ? "Cancel test" : "Test performance", DialogTheme.Tab, GUILayout.Height(34))) { if (GraphicsDiagnostics.Running) { GraphicsDiagnostics.Cancel("Stopped by player."); } else { ApplyPending(); GraphicsDiagnostics.Begin(); closePanel = true; } }
            if (GUILayout.Button("Copy diagnostics", DialogTheme.Tab, GUILayout.Height(34))) { GUIUtility.systemCopyBuffer = GraphicsDiagnostics.Report(); notice = "Diagnostics copied. Paste them into your support message."; }
            GUILayout.EndHorizontal();
            // The panel closes only if Begin actually started the comparison.
            if (GUILayout.Button(GraphicsNpcComparison.Running ? "Cancel NPC comparison" : "Compare NPC performance (30 seconds)", DialogTheme.Tab, GUILayout.Height(34))) { if (GraphicsNpcComparison.Running) { GraphicsNpcComparison.Cancel("Stopped by player."); } else { ApplyPending(); GraphicsNpcComparison.Begin(); closePanel = GraphicsNpcComparison.Running; } }
            GUILayout.Label("NPC comparison: stand still in a quiet spot. Named NPCs briefly disappear and return; quests are unchanged.", DialogTheme.Small);
            GUILayout.Label("The test closes Settings so you can walk. Reopen Graphics for results. Diagnostics contain hardware and graphics settings, not login details.", DialogTheme.Small);
            return closePanel;
        }
        private static bool Slider(string name, ref float value, float min, float max, bool percent = false)
        {
            // Percent sliders show the value times 100, rounded, so 0.65 reads as 65%; the others
            // show one decimal place, such as 100.0.
            GUILayout.Label(name + ": " + (percent ? Mathf.RoundToInt(value*100f) + "%" : value.ToString("0.0")), DialogTheme.Body);
            // The slider value is rounded to hundredths, so 0.8537 is kept as 0.85. Approximately
            // then ignores float drift, so a slider that has not moved reports no change.
            var next = Mathf.Round(GUILayout.HorizontalSlider(value, min, max) * 100f) / 100f;
            if (Mathf.Approximately(next, value)) { return false; }
            value = next; return true;
        }
        private static bool Choice(string name, ref int value, int[] values, string[] labels)
        {
            GUILayout.Label(name, DialogTheme.Body); GUILayout.BeginHorizontal(); var changed = false;
            // Clicking the option that is already selected does not count as a change.
            for (var i=0; i<values.Length; i++) { if (GUILayout.Button(labels[i], value == values[i] ? DialogTheme.Primary : DialogTheme.Tab, GUILayout.Height(28)) && value != values[i]) { value = values[i]; changed = true; } }
            GUILayout.EndHorizontal(); return changed;
        }
    }
}
