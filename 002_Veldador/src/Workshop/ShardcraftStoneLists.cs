/*
 * Draws the left and right stone lists and handles click and drag-and-drop of stones into the
 * draft's two slots. Begin runs each frame before Draw to take this frame's control id. A
 * left-button press on a row in Draw records the stone, its side and screen position and claims
 * hotControl. Finish, run after both lists, turns a release into a selection and paints a floating
 * preview while dragging. The press state is shared by both lists, so one press is tracked at a
 * time.
 */
using Veldador.Game;
using Newtonsoft.Json.Linq;
using System.Linq;
using UnityEngine;
using Rect = UnityEngine.Rect;

namespace Veldador.Workshop
{
    internal sealed class ShardcraftStoneLists
    {
        /// <summary>
        /// Each list keeps its own scroll; pressedAt is in screen space because scroll views shift
        /// GUI coordinates.
        /// </summary>
        private Vector2 leftScroll, rightScroll, pressedAt;
        private string pressed;
        private bool originLeft, dragging;
        /// <summary>
        /// control is renewed by every Begin, while capturedControl keeps the id that claimed
        /// hotControl at the press.
        /// </summary>
        private int control, capturedControl;

        internal void Cancel()
        {
            // hotControl is cleared only if this class still holds it, so another control's
            // capture is left alone.
            if (capturedControl != 0 && GUIUtility.hotControl == capturedControl)
                GUIUtility.hotControl = 0;
            pressed = null;
            dragging = false;
            capturedControl = 0;
        }

        internal void Begin(bool enabled)
        {
            // Requesting an id in the same order each frame keeps it stable across the frames of
            // one press.
            control = GUIUtility.GetControlID("ShardcraftStoneDrag".GetHashCode(), FocusType.Passive);
            // Disabling drops any press in progress.
            if (!enabled) Cancel();
        }

        internal void Draw(Rect area, bool left, MooncraftDescriptions data, ShardcraftDraft draft)
        {
            // Taken in outer coordinates before the scroll view, so rows hit in scroll coordinates
            // count only when the pointer is over the visible list.
            bool inside = area.Contains(Event.current.mousePosition);
            Vector2 scroll = left ? leftScroll : rightScroll;
            float viewWidth = area.width - 20;
            int position = QuestControllerActions.Position;
            // Content height is 68 per row and at least the area; 5 stones give 340.
            scroll = GUI.BeginScrollView(area, scroll, new Rect(0, 0, viewWidth, Mathf.Max(area.height, draft.Stones.Count * 68)));
            int row = 0;
            foreach (string key in draft.Stones)
            {
                Rect r = new Rect(0, row++ * 68, viewWidth, 62);
                string effect = MooncraftCombination.Effect(key);
                MooncraftTheme.Box(r, UI.DialogTheme.Raised, (left ? draft.First : draft.Second) == key ? UI.DialogTheme.Gold : UI.DialogTheme.Border);
                MooncraftTheme.Image(new Rect(4, r.y + 10, 42, 42), "socket-" + effect);
                MooncraftTheme.Text(new Rect(50, r.y + 4, viewWidth - 56, 54),
                    MooncraftCombination.Label(data, key) + "\n" + draft.Count(key) + " owned", 12);
                if (inside) ShardTooltip.Mark(r, data, effect, MooncraftCombination.Rank(key));
                // Ids carry the side prefix, so the same stone in both lists is two distinct
                // controls.
                if (QuestControllerActions.Control(r, (left ? "left:" : "right:") + key, GUI.enabled && !draft.Attuning))
                    draft.Select(left, key);
                Event e = Event.current;
                // Arming is blocked while disabled or attuning; using the event keeps other
                // controls from also taking the press.
                if (GUI.enabled && !draft.Attuning && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)
                    && inside)
                {
                    pressed = key;
                    originLeft = left;
                    dragging = false;
                    pressedAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
                    capturedControl = control;
                    GUIUtility.hotControl = control;
                    e.Use();
                }
            }
            if (draft.Stones.Count == 0)
                MooncraftTheme.Text(new Rect(6, 6, viewWidth - 12, 140),
                    "No loose attuned stones.\n\nAttune raw stones in Moon shards, or remove fitted stones in Socketing.", 13);
            GUI.EndScrollView();
            QuestControllerActions.RevealCurrent(ref scroll, area.size, position);
            if (left) leftScroll = scroll;
            else rightScroll = scroll;
        }

        internal void Finish(Rect left, Rect right, MooncraftDescriptions data, ShardcraftDraft draft)
        {
            if (pressed == null) return;
            Event e = Event.current;
            // Escape drops the press with no selection.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Cancel();
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDrag)
            {
                // Movement over 5 screen pixels turns the press into a drag, and the or keeps it a
                // drag for the rest of the press.
                dragging |= Vector2.Distance(pressedAt, GUIUtility.GUIToScreenPoint(e.mousePosition)) > 5;
                e.Use();
            }
            // rawType still reports MouseUp when the event's type has been changed to Ignore.
            if (e.rawType == EventType.MouseUp && e.button == 0)
            {
                // A plain click fills the side it came from; a drag fills whichever list it is
                // dropped on, and a drop elsewhere selects nothing but still ends the press.
                if (!dragging) draft.Select(originLeft, pressed);
                else if (left.Contains(e.mousePosition)) draft.Select(true, pressed);
                else if (right.Contains(e.mousePosition)) draft.Select(false, pressed);
                Cancel();
                e.Use();
            }
            else if (dragging && e.type == EventType.Repaint)
            {
                // The preview sits 14 pixels right of and 30 above the pointer, drawn only on
                // Repaint.
                Rect preview = new Rect(e.mousePosition.x + 14, e.mousePosition.y - 30, 220, 58);
                MooncraftTheme.Box(preview, UI.DialogTheme.Base, UI.DialogTheme.Gold);
                MooncraftTheme.Image(new Rect(preview.x + 5, preview.y + 5, 46, 46), "socket-" + MooncraftCombination.Effect(pressed));
                MooncraftTheme.Text(new Rect(preview.x + 56, preview.y + 6, 158, 48),
                    MooncraftCombination.Label(data, pressed), 12);
            }
        }
    }
}
