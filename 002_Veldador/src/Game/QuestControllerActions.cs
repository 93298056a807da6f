/*
 * Gives IMGUI buttons controller navigation. Begin pushes an instance as current for one OnGUI
 * pass, and Dispose pops it. Each control drawn through Button or Control calls Visit with a key
 * of the form "ordinal:label". During a repaint, enabled controls are collected, and Finish turns
 * them into the list that Move steps through. Confirm queues the selected key, and the next
 * repaint visit of that key reports one press. The selected control is framed in gold, and its
 * rect drives the Reveal scrolling.
 */
#region Using Directives
using System;
using System.Collections.Generic;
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

/// <summary>
/// Real IMGUI directional/confirm navigation shared by menus, dialogue,
/// and reward prompts. Buttons discover themselves during their normal
/// repaint; stick focus never writes mouse coordinates or fabricates input.
/// </summary>
internal sealed class QuestControllerActions : IDisposable
{
    /// <summary>
    /// current and previous form a stack, so nested scopes restore the outer one. Dispose calls
    /// must mirror Begin calls.
    /// </summary>
    private static QuestControllerActions current;
    private QuestControllerActions previous;
    private readonly List<string> actions = new List<string>();
    private readonly List<string> painted = new List<string>();
    private string view, selected, pending;
    /// <summary>
    /// Compared by reference in Prepare. A new data object resets the selection.
    /// </summary>
    private object snapshot;
    internal bool FocusActions = true;
    private int ordinal;
    private float queuedAt;
    private bool reveal;
    private bool selectedPainted;
    private Rect selectedRect;
    private int selectedOrdinal;

    /// <summary>
    /// Number of controls visited so far in the current pass.
    /// </summary>
    internal static int Position => current?.ordinal ?? 0;

    /// <summary>
    /// Scrolls a group only when its currently selected button is outside
    /// the visible area.
    /// </summary>
    internal static void RevealCurrent(ref Vector2 scroll, Vector2 viewport, int start)
    {
        // Acts only when the selected control was painted this pass at an ordinal from start up to
        // the last one visited, that is, inside the group that began at start.
        if (current == null || !current.selectedPainted
            || current.selectedOrdinal < start || current.selectedOrdinal >= current.ordinal) return;
        if (current.reveal && Event.current.type == EventType.Repaint && viewport.x > 0f)
        {
            // For example, with a viewport 300 wide, scroll.x at 0 and the selected xMax at 420,
            // scroll.x becomes 120.
            if (current.selectedRect.xMin < scroll.x) scroll.x = current.selectedRect.xMin;
            else if (current.selectedRect.xMax > scroll.x + viewport.x)
                scroll.x = current.selectedRect.xMax - viewport.x;
            scroll.x = Mathf.Max(0f, scroll.x);
        }
        current.Reveal(ref scroll, viewport.y);
    }
    internal string Selected => selected;

    /// <summary>
    /// Clears all state and asks for the next selection to be revealed.
    /// </summary>
    internal void Reset(bool focusActions = true)
    { view = selected = pending = null; snapshot = null; actions.Clear();
        painted.Clear(); FocusActions = focusActions; reveal = true; }

    internal IDisposable Begin(string key, object data)
    { Prepare(key, data); previous = current; current = this; return this; }

    internal void Prepare(string key, object data)
    {
        // A new view key or data object drops the selection, any pending confirm and the known
        // actions. The per-pass counters reset on every call.
        if (view != key || snapshot != data)
        { selected = pending = null; actions.Clear(); view = key; snapshot = data; reveal = true; }
        ordinal = 0; selectedPainted = false; painted.Clear();
    }

    internal void Move(int direction)
    {
        if (direction == 0 || actions.Count == 0) return;
        // An unknown selection gives -1, so either direction lands on index 0. Movement is clamped
        // rather than wrapped; with three actions, index 2 plus 1 stays at 2.
        int visible = actions.IndexOf(selected);
        selected = actions[Mathf.Clamp(visible + direction, 0, actions.Count - 1)];
        reveal = true; pending = null;
    }

    /// <summary>
    /// Only queues the press; Visit reports it on a later repaint.
    /// </summary>
    internal void Confirm()
    { if (FocusActions && selected != null) { pending = selected; queuedAt = Time.unscaledTime; } }

    internal bool Visit(string label, bool enabled, bool repaint)
    {
        // The ordinal keeps identical labels distinct. Adding or removing an earlier control
        // changes the key.
        string key = ordinal++ + ":" + label;
        // The first enabled control painted becomes the selection when there is none.
        if (repaint && enabled) { painted.Add(key); if (selected == null) selected = key; }
        if (!repaint || pending != key) return false;
        pending = null;
        // The pending press is consumed even when it is refused. A press more than one second old
        // in unscaled time is dropped.
        return enabled && FocusActions && Time.unscaledTime - queuedAt <= 1f;
    }

    internal void Finish(bool repaint)
    {
        // Only a repaint paints the controls, so other events must not rebuild the list.
        if (!repaint) return;
        // Reconcile with the controls painted in this repaint; keep the
        // selection when it is still there, otherwise fall back to the
        // first control.
        actions.Clear();
        actions.AddRange(painted);
        if (!actions.Contains(selected)) selected = actions.Count > 0 ? actions[0] : null;
        pending = null;
    }

    internal void Reveal(ref Vector2 scroll, float viewportHeight)
    {
        // Runs once per request because the reveal flag is cleared. For example, with a viewport
        // 200 high, scroll.y at 0 and the selected rect spanning 250 to 280, scroll.y becomes 80.
        if (!reveal || !selectedPainted || Event.current.type != EventType.Repaint
            || viewportHeight <= 0f || selected == null) return;
        reveal = false;
        if (selectedRect.yMin < scroll.y) scroll.y = selectedRect.yMin;
        else if (selectedRect.yMax > scroll.y + viewportHeight)
            scroll.y = selectedRect.yMax - viewportHeight;
        scroll.y = Mathf.Max(0f, scroll.y);
    }

    public void Dispose()
    {
        // Closes the pass before restoring the outer scope.
        Finish(Event.current.type == EventType.Repaint);
        current = previous;
    }

    internal static bool LayoutButton(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        var content = new GUIContent(text);
        // Reserves a layout rect, then draws the button through the shared path.
        return Button(GUILayoutUtility.GetRect(content, style, options), content, style);
    }

    internal static bool Button(Rect rect, GUIContent content, GUIStyle style, string key = null)
    {
        bool clicked = GUI.Button(rect, content, style);
        // The button answers the mouse as usual. The key defaults to the button text, and either a
        // click or a controller confirm returns true.
        return Control(rect, key ?? content.text, GUI.enabled) || clicked;
    }

    internal static bool Control(Rect rect, string key, bool enabled)
    {
        // With no active scope, the control works by mouse only.
        if (current == null) return false;
        int index = current.ordinal;
        bool controller = current.Visit(key, enabled, Event.current.type == EventType.Repaint);
        // Frame the selected control in gold while a controller is in use.
        if (ControllerInput.UsingController && current.FocusActions && enabled
            && current.selected == index + ":" + key && Event.current.type == EventType.Repaint)
        {
            current.selectedRect = rect;
            current.selectedPainted = true;
            current.selectedOrdinal = index;
            Color previous = GUI.color;
            GUI.color = DialogTheme.Gold;
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.yMax + 1f, rect.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 1f, 2f, rect.height + 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax + 1f, rect.y - 1f, 2f, rect.height + 2f), Texture2D.whiteTexture);
            GUI.color = previous;
        }
        return controller;
    }
}
