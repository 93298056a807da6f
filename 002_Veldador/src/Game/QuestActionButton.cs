/*
 * Draws a centred primary button and returns whether it was pressed. The button uses one style,
 * cloned from EntryScreenStyle.Action, with flexible width, word wrap and large padding.
 */
#region Using Directives
using System;
using System.Linq;
using System.Net.Http;

using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;
#endregion

namespace Veldador.Game;

/// <summary>
/// Quest-wide primary action buttons, drawn with the title-menu action
/// style.
/// </summary>
internal static class QuestActionButton
{
    private static readonly GUILayoutOption Compact = GUILayout.ExpandWidth(false);
    private static GUIStyle action;

    public static bool Draw(string label, GUIStyle style = null)
    {
        // The style is built once and shared by every call. Only fontSize changes per call, so it
        // carries the value set by the last caller.
        if (action == null) action = new GUIStyle(EntryScreenStyle.Action)
        { fixedWidth = 0f, fixedHeight = 0f, stretchWidth = false, wordWrap = true,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(28, 28, 16, 16) };
        // At least 20 pixels, or the given style's size when larger.
        action.fontSize = Mathf.Max(20, style?.fontSize ?? 0);
        // Flexible space on both sides centres the button, which is held between 200 and 280 wide
        // and at least 56 high.
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        bool pressed = GUILayout.Button(label, action,
            Compact, GUILayout.MinWidth(200f), GUILayout.MaxWidth(280f), GUILayout.MinHeight(56f));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        return pressed;
    }
}
