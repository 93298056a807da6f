/*
 * Animates a panel that slides out to the right of a list rectangle. Select chooses or toggles the
 * shown key. Tick moves progress toward open or closed in unscaled time. Draw renders the content
 * in a scroll view and records its height on Repaint. The panel draws invisibly and disabled until
 * a Repaint has measured it, and the opening animation only starts after that. Bounds gives the
 * caller the currently visible strip.
 */
using System;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>
    /// A side drawer that slides out beside a list. It measures its content before it is shown and
    /// eases open and closed.
    /// </summary>
    internal sealed class QuestDrawer
    {
        private Vector2 scroll;
        /// <summary>
        /// Runs from 0 (closed) to 1 (open). Eased reshapes it for drawing.
        /// </summary>
        private float progress;
        private float lastTick;
        private bool closing;
        private bool measured;
        /// <summary>
        /// Starting guesses, replaced by the first Repaint's measurements.
        /// </summary>
        private float contentHeight = 260f;
        private float footerHeight = 58f;

        public string Selected { get; private set; }
        public float PreferredWidth { get; set; } = 440f;

        public void Reset()
        {
            Selected = null;
            progress = 0f;
            closing = measured = false;
            scroll = Vector2.zero;
            lastTick = Time.unscaledTime;
        }

        public void Select(string key)
        {
            // Choosing the open key again reverses the animation. Choosing another key keeps
            // progress, so the panel switches without sliding shut, though it is remeasured first.
            if (Selected == key) { closing = !closing; return; }
            if (Selected == null) progress = 0f;
            Selected = key;
            closing = measured = false;
            scroll = Vector2.zero;
            lastTick = Time.unscaledTime;
        }

        public void Tick()
        {
            float elapsed = Mathf.Max(0f, Time.unscaledTime - lastTick);
            lastTick = Time.unscaledTime;
            if (Selected == null || !measured) return;
            // Full travel takes 0.22 seconds. A 0.05 s frame moves progress by about 0.227.
            progress = Mathf.MoveTowards(progress, closing ? 0f : 1f, elapsed / 0.22f);
            // A fully closed drawer clears Selected, so the next Select starts again from 0.
            if (closing && progress == 0f) Reset();
        }

        /// <summary>
        /// Smoothstep: progress 0.25 gives 0.15625, 0.5 gives 0.5 and 1 gives 1.
        /// </summary>
        private float Eased => progress * progress * (3f - 2f * progress);

        private float Width(Rect list)
        {
            // Converts screen pixels into scaled GUI units. The floor prevents division by zero.
            float scale = Mathf.Max(0.01f, GUI.matrix.lossyScale.x);
            float hudScale = Mathf.Min(1.15f, Screen.width / 1100f, Screen.height / 700f);
            // Room left after the list, a 326-unit strip scaled by the HUD factor, and an 18-unit
            // margin. The result is never narrower than the list.
            float room = Screen.width / scale - list.xMax - 326f * hudScale / scale - 18f;
            return Mathf.Max(list.width, Mathf.Min(PreferredWidth, room));
        }

        private float Height(float available)
        {
            // The height is the smallest of the available height, two thirds of the screen, and
            // the content plus footer plus 90, itself floored at 180. For example, 260 + 58 + 90 =
            // 408.
            float screenLimit = Screen.height / Mathf.Max(0.01f, GUI.matrix.lossyScale.y) * (2f / 3f);
            return Mathf.Min(Mathf.Min(available, screenLimit), Mathf.Max(180f, contentHeight + footerHeight + 90f));
        }

        public Rect Bounds(Rect list, float availableHeight) =>
            new Rect(list.xMax, list.y, measured ? Width(list) * Eased : 0f, Height(availableHeight));

        public void Draw(Rect list, float availableHeight, bool interactive, Action<float> content,
            Action<float> footer = null)
        {
            if (footer == null) footerHeight = 0f;
            float width = Width(list);
            float height = Height(availableHeight);
            GUI.BeginGroup(new Rect(list.xMax, list.y, width, height));
            // The group clips the panel, which slides in from its left edge. At Eased 0.5, half of
            // it is hidden.
            var panel = new Rect(-width * (1f - Eased), 0f, width, height);
            bool wasEnabled = GUI.enabled;
            Color color = GUI.color;
            // Draw invisibly until the content has been measured once.
            if (!measured) GUI.color = new Color(color.r, color.g, color.b, 0f);
            // Input works only when the drawer is fully open, measured, not closing and allowed by
            // the caller.
            GUI.enabled = wasEnabled && interactive && measured && !closing && progress >= 1f;
            // The frame's close control starts the closing animation.
            if (QuestPanelFrame.Begin(panel, true, false)) closing = true;

            // A vertical scrollbar appears only when the content, footer and frame exceed the
            // panel height.
            bool overflow = contentHeight + footerHeight + 90f > height;
            scroll = GUILayout.BeginScrollView(scroll, false, overflow, GUIStyle.none,
                overflow ? GUI.skin.verticalScrollbar : GUIStyle.none,
                GUILayout.Height(Mathf.Max(30f, height - 90f - footerHeight)));
            float contentWidth = width - 62f;
            GUILayout.BeginVertical(GUILayout.Width(contentWidth), GUILayout.ExpandHeight(false));
            content(contentWidth);
            GUILayout.EndVertical();
            // Final layout rects exist only during Repaint, so the height is read and measured is
            // set there.
            if (Event.current.type == EventType.Repaint)
            {
                contentHeight = GUILayoutUtility.GetLastRect().height;
                measured = true;
            }
            GUILayout.EndScrollView();

            if (footer != null)
            {
                float footerWidth = width - 44f;
                GUILayout.BeginVertical(GUILayout.Width(footerWidth), GUILayout.ExpandHeight(false));
                footer(footerWidth);
                GUILayout.EndVertical();
                if (Event.current.type == EventType.Repaint)
                    footerHeight = GUILayoutUtility.GetLastRect().height;
            }
            GUILayout.EndArea();
            GUI.EndGroup();
            GUI.color = color;
            GUI.enabled = wasEnabled;
        }
    }
}
