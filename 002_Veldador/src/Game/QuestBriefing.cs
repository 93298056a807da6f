/*
 * Builds three "What", "Who" and "Where" lines for a quest step and draws each as a bold label
 * beside wrapped body text. Every line falls back from the step's briefing field to another step
 * field, and then to fixed text.
 */
#region Using Directives
using System;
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
/// Renders the server-owned quest step briefing: what the chosen work is,
/// who has asked for it, and where the objective is.
/// </summary>
public static class QuestBriefing
{
    /// <summary>
    /// A non-null locationOverride replaces the whole Where fallback chain. The other lines try the
    /// briefing first, then title or speaker, then the default.
    /// </summary>
    public static string[] Lines(JToken step, string locationOverride = null) => new[] {
        "• What: " + Text(step?["briefing"]?["what"], Text(step?["title"], "Follow the quest objective")),
        "• Who: " + Text(step?["briefing"]?["who"], Text(step?["speaker"], "You — no NPC interaction required")),
        "• Where: " + (locationOverride ?? Text(step?["briefing"]?["where"], Text(step?["target"]?["label"], "The marked quest location")))
    };

    public static void Draw(JToken step, string locationOverride = null)
    {
        var bodyStyle = new GUIStyle(DialogTheme.Body) { wordWrap = true,
            richText = false, padding = new RectOffset(0, 0, 1, 1) };
        var labelStyle = new GUIStyle(bodyStyle) { fontStyle = FontStyle.Bold, wordWrap = false };
        labelStyle.normal.textColor = DialogTheme.Text;
        foreach (string line in Lines(step, locationOverride))
        {
            // Splits after the first colon, which is always the one in the prefix, so any colons
            // in the text stay in the body.
            int split = line.IndexOf(':') + 1;
            GUILayout.BeginHorizontal();
            // Labels share a 66-pixel column so the body text lines up.
            GUILayout.Label(line.Substring(0, split), labelStyle, GUILayout.Width(66f));
            GUILayout.Label(line.Substring(split).TrimStart(), bodyStyle, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(4f);
    }

    /// <summary>
    /// Missing, null or whitespace-only values all count as absent.
    /// </summary>
    private static string Text(JToken value, string fallback)
        => string.IsNullOrWhiteSpace((string)value) ? fallback : (string)value;
}
