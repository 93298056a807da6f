/*
 * Draws the cooking or planting dialog for whichever ProvisioningTarget is set as Target, using
 * IMGUI. Update resets the planting view and controller focus when the target changes, and closes
 * the dialog by clearing Target once the player is no longer entered, walks out of range or
 * presses cancel. OnGUI scales the layout down for small screens, picks planting or cooking from
 * the target's "garden" flag, then shows the session status, a reload button when the session is
 * blocked, and a fixed controller hint. The static instance backs IsOpen for other code.
 */
#region Using Directives
using System;
using System.Linq;
using System.Net.Http;

using Veldador.Prototype;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

public sealed class ProvisioningDialog : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so IsOpen
    /// reflects the live dialog.
    /// </summary>
    private static ProvisioningDialog current;
    internal TownProvisioning World;
    internal ProvisioningTarget Target;
    private readonly DialogContentLayout layout = new DialogContentLayout();
    private readonly CookingPresentation cooking = new CookingPresentation();
    private readonly PlantingPresentation planting = new PlantingPresentation();
    private readonly ControllerDialogFocus controller = new ControllerDialogFocus();
    private Vector2 scroll;
    /// <summary>
    /// The target drawn last, compared against Target in Update to detect a switch, including a
    /// switch to or from null.
    /// </summary>
    private ProvisioningTarget shown;
    public static bool IsOpen => current != null && current.Target != null;

    private void Awake()
    {
        current = this;
    }

    private void Update()
    {
        // A new target must not inherit the previous one's planting state or controller selection.
        if (Target != shown)
        {
            planting.Clear();
            shown = Target;
            controller.Reset();
        }
        // Clearing Target closes the dialog; the early return skips controller polling for that
        // frame.
        if (Target != null && (!World.Flow.Entered
            || !Target.InRange(World.Flow.player.transform.position) || ControllerInput.CancelPressed))
        {
            Target = null;
            return;
        }
        if (Target != null) controller.Poll();
    }

    private void OnGUI()
    {
        using GraphicsPathDiagnostics.Scope diagnostics = GraphicsPathDiagnostics.Gui("ProvisioningDialog", Event.current);
        if (Target == null || !World.Flow.Entered) return;
        WorkshopSession session = World.Flow.session;
        using IDisposable controllerScope = controller.Begin((string)Target.Data["id"], session.State);
        using DialogTheme.Scope theme = DialogTheme.Use();
        Matrix4x4 matrix = GUI.matrix;
        // Selects planting or cooking, which also sets the dialog width (390 or 460), the title
        // and the spacing below.
        bool tend = (bool)Target.Data["garden"];
        // The scale only ever shrinks. For example, an 880x560 screen gives min(1, 0.8, 0.8) =
        // 0.8, and the dialog is laid out in the enlarged space of 1100x700.
        float scale = Mathf.Min(1f, Screen.width / 1100f, Screen.height / 700f);
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
        Rect rect = GameplayDialog.Left(Screen.width / scale, Screen.height / scale, tend ? 390 : 460, float.MaxValue);
        rect = layout.Fit(rect, null, !tend);
        bool close = GameplayDialog.Begin(rect, tend ? "From seed to supper" : "Cooking", true, true);
        layout.Begin(ref scroll);
        GUI.enabled = !session.IsWorking && !session.Blocked;
        if (tend) planting.Draw(World, Target);
        else cooking.Draw(World, Target);
        GUI.enabled = true;
        GUILayout.Space(tend ? 4f : 16f);
        GUILayout.Label(session.Status ?? "", DialogTheme.Small);
        // The reload button goes through QuestControllerActions so a controller can select it too.
        if (session.Blocked && QuestControllerActions.LayoutButton("Reload server save", GUI.skin.button))
            session.Reload();
        layout.End();
        // Scroll the selected control into view using the content height
        // measured this frame.
        controller.Reveal(ref scroll, GUILayoutUtility.GetLastRect().height);
        layout.BeginFixed();
        controller.Hint();
        layout.EndFixed(0);
        DialogTheme.EndDialog();
        // Restores the matrix so later OnGUI drawing is not scaled.
        GUI.matrix = matrix;
        // Closing is applied only after the dialog has been fully ended.
        if (close) Target = null;
    }

    private void OnDestroy()
    {
        planting.Clear();
        if (current == this) current = null;
    }
}
