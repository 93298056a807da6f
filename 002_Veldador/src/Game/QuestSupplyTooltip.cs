/*
 * Renders a hover tooltip card for a quest supply item with Unity's immediate-mode GUI. Each
 * item's JSON card data is parsed once into a Card, cached per item instance, and measured for a
 * width so every section height is known before painting. Draw acts only on repaint events. It
 * picks a width that fits the viewport, shrinks the card when it is taller than the screen,
 * offsets it from the pointer and clamps it on screen. Paint then lays out the sections from top
 * to bottom using the heights Measure stored. Measure and Paint must use the same offsets and
 * spacings, or text will overlap or clip.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Veldador.Game;

internal static class QuestSupplyTooltip
{
    /// <summary>
    /// One stat tile; Positive switches its value to green when painted.
    /// </summary>
    private sealed class Stat
    {
        internal string Label; internal string Value; internal bool Positive;
    }

    /// <summary>
    /// Parsed and measured form of one item's card; the height fields are filled by Measure and
    /// read by Paint, so Measure must run before Paint.
    /// </summary>
    private sealed class Card
    {
        internal QuestSupplyRows.Item Item; internal string Subtitle; internal string Context; internal string Section; internal string Body;
        internal string Note; internal string Footer; internal string GemName; internal string GemDetail; internal Texture Icon;
        internal Texture GemIcon; internal Color Accent; internal Color GemColor; internal readonly List<Stat> Stats = [];
        internal readonly List<string> Actions = [];
        internal readonly List<float> ActionHeights = [];
        internal float Width;
        internal float Height;
        internal float HeaderHeight;
        internal float GemHeight;
        internal float BodyHeight;
        internal float NoteHeight;
        internal float SectionHeight;
        internal float NameHeight;
        internal float SubtitleHeight;
        internal float GemNameHeight;
        internal Card(QuestSupplyRows.Item item)
        {
            Item = item;
            // Every card field is optional: with no card at all, the subtitle falls back to the
            // item's Count and the body to its Detail, while a card without a body gets an empty
            // body.
            var card = item.Card; Subtitle = (string)card?["subtitle"] ?? item.Count; Context = (string)card?["context"] ?? ""; Section = (string)card?["section"] ?? "";
            Body = (string)card?["body"] ?? (card == null ? item.Detail : "");
            Note = (string)card?["note"] ?? ""; Footer = (string)card?["footer"] ?? "";
            // Tone picks the accent stripe colour; unknown or missing tones get the neutral
            // default.
            Accent = (string)card?["tone"] switch { "exquisite" => new Color(.765f, .64f, .937f), "fine" => new Color(.506f, .730f, 1f), "food" or "gem" => DialogTheme.Gold, _ => new Color(.52f, .60f, .61f)};
            Icon = HudInventoryExtras.Icon(item.Icon);
            // Missing or non-array stats and actions yield empty lists; a stat without a positive
            // flag counts as not positive.
            foreach (JToken stat in card?["stats"] as JArray ?? [])
                Stats.Add(new Stat {Label = (string)stat["label"], Value = (string)stat["value"], Positive = (bool?)stat["positive"] ?? false});
            foreach (JToken action in card?["actions"] as JArray ?? [])
                Actions.Add((string)action);
            if (card?["gem"] is JObject gem)
            {
                GemName = (string)gem["name"]; GemDetail = (string)gem["detail"]; GemIcon = HudInventoryExtras.Icon((string)gem["icon"]);
                // A missing or unparseable gem colour falls back to the theme gold.
                if (!ColorUtility.TryParseHtmlString((string)gem["color"], out GemColor)) GemColor = DialogTheme.Gold;
            }
        }

        /// <summary>
        /// Computes every section height for the given card width, mirroring Paint's layout; the
        /// result is memoised by width, so calling again with the same width does nothing.
        /// </summary>
        internal void Measure(float width)
        {
            if (Width == width) return;
            Width = width;
            // 18 of padding on each side leaves the text column, and header text also starts after
            // the 64 icon frame plus a gap, hence 79 less; e.g. width 360 gives text 324 and
            // rowText 245, the same 245 Paint computes as Width - 115.
            float text = width - 36, rowText = text - 79;
            NameHeight = TextHeight(heading, Item.Name, rowText);
            SubtitleHeight = TextHeight(small, Subtitle, rowText);
            // The header is at least as tall as the 64 icon frame, plus 36 of top and bottom
            // padding; name, subtitle and the optional context are spaced 7 apart.
            HeaderHeight = Mathf.Max(64, NameHeight + 7 + SubtitleHeight + (string.IsNullOrEmpty(Context) ? 0 : 7 + TextHeight(small, Context, rowText))) + 36;
            // 32 of fixed spacing, part of which is the 16 gap Paint leaves below the header
            // divider.
            Height = HeaderHeight + 32;
            // Stats are laid out two per row at 66 per row; e.g. 3 stats take 2 rows, adding 132.
            if (Stats.Count > 0) Height += 66 * Mathf.CeilToInt(Stats.Count / 2f);
            GemNameHeight = string.IsNullOrEmpty(GemName) ? 0 : TextHeight(body, GemName, text - 69);
            // Gem text wraps beside a 33 icon, hence 69 less width; the box is at least icon tall,
            // plus 12 of padding above and below.
            GemHeight = string.IsNullOrEmpty(GemName) ? 0 : Mathf.Max(33, GemNameHeight + 4 + TextHeight(body, GemDetail, text - 69)) + 24;
            if (GemHeight > 0) Height += 16 + GemHeight;
            // The section label gets 18 above and 10 below within its extra 28.
            SectionHeight = string.IsNullOrEmpty(Section) ? 0 : TextHeight(section, Section, text) + 28;
            Height += SectionHeight;
            ActionHeights.Clear();
            // Each action line is indented 22 for the check mark and gets 5 of spacing; the
            // heights are kept per action so Paint can step through them.
            foreach (string action in Actions) { float h = TextHeight(body, action, text - 22) + 5; ActionHeights.Add(h); Height += h; }
            BodyHeight = string.IsNullOrEmpty(Body) ? 0 : TextHeight(body, Body, text);
            NoteHeight = string.IsNullOrEmpty(Note) ? 0 : TextHeight(small, Note, text) + 12;
            // The footer height is not stored, because Paint gives the footer label whatever
            // height is left in the card.
            Height += BodyHeight + NoteHeight + (string.IsNullOrEmpty(Footer) ? 0 : TextHeight(small, Footer, text) + 22);
        }
    }

    /// <summary>
    /// Keyed weakly on the item instance, so a card is reused while that object lives and is
    /// dropped with it; changed data on the same instance is not re-read.
    /// </summary>
    private static readonly ConditionalWeakTable<QuestSupplyRows.Item, Card> Cache = new();
    private static readonly Color Muted = new(.73f,.78f,.79f), Green = new(.55f,.83f,.67f);
    /// <summary>
    /// Built lazily on the first Draw; body doubles as the initialized flag.
    /// </summary>
    private static GUIStyle heading, body, small, value, section;

    private static void Styles()
    {
        if (body != null) return;
        body = Style(DialogTheme.Body, 14);
        small = Style(DialogTheme.Body, 12);
        heading = Style(DialogTheme.Heading, 21);
        value = Style(DialogTheme.Body, 20);
        section = Style(DialogTheme.Body, 11);
    }

    /// <summary>
    /// Copies a theme style with wrapping on, rich text off and no padding or margin, so CalcHeight
    /// matches the drawn text.
    /// </summary>
    private static GUIStyle Style(GUIStyle source, int size) => new(source)
    {
        fontSize = size,
        wordWrap = true,
        richText = false,
        padding = new RectOffset(),
        margin = new RectOffset(),
        alignment = TextAnchor.UpperLeft
    };

    private static float TextHeight(GUIStyle style, string text, float width)
    {
        return style.CalcHeight(new GUIContent(text ?? ""), width);
    }

    /// <summary>
    /// female is only passed through to the icon overlay.
    /// </summary>
    internal static void Draw(QuestSupplyRows.Item item, bool female)
    {
        // Layout and input events are ignored; the tooltip only paints.
        if (Event.current.type != EventType.Repaint)
            return;
        Styles();
        Card card = Cache.GetValue(item, static i => new Card(i));
        Matrix4x4 gui = GUI.matrix;
        // Screen pixels are divided by the current GUI scale to get the viewport in GUI units; the
        // .01 floor avoids dividing by zero.
        float scale = Mathf.Max(.01f, gui.lossyScale.x);
        float viewportWidth = Screen.width / scale, viewportHeight = Screen.height / scale;
        // The card is at most 360 wide, narrower on small viewports, leaving a 12 margin on each
        // side.
        card.Measure(Mathf.Min(360, viewportWidth - 24));
        // Cards taller than the viewport minus margins are shrunk uniformly, never enlarged; e.g.
        // a 900 tall card in a 624 tall viewport gets zoom 600/900, about .67.
        float zoom = Mathf.Min(1, (viewportHeight - 24) / card.Height);
        Vector2 pointer = Event.current.mousePosition;
        // Placed 18 below and right of the pointer, then clamped to stay 12 inside the viewport at
        // its zoomed size.
        Vector2 origin = new(
            Mathf.Clamp(pointer.x + 18, 12, viewportWidth - card.Width * zoom - 12),
            Mathf.Clamp(pointer.y + 18, 12, viewportHeight - card.Height * zoom - 12)
        );
        // Paint draws in card-local coordinates from 0,0, and this translated and scaled matrix
        // maps them to the chosen origin.
        GUI.matrix = gui * Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0), Quaternion.identity, Vector3.one * zoom);
        // The matrix is restored even if painting throws, so later GUI is not drawn shifted.
        try { Paint(card, female); }
        finally { GUI.matrix = gui; }
    }

    /// <summary>
    /// Tints one label, then restores the previous content colour.
    /// </summary>
    private static void Label(Rect rect, string text, GUIStyle style, Color color)
    {
        Color previous = GUI.contentColor; GUI.contentColor = color;
        GUI.Label(rect, text, style);
        GUI.contentColor = previous;
    }

    private static void Paint(Card c, bool female)
    {
        GearCard.Frame(new Rect(0, 0, c.Width, c.Height), DialogTheme.Base, DialogTheme.Border, 10);
        // A 3 high accent stripe along the top edge, inset 10 at both ends.
        GUI.DrawTexture(new Rect(10, 0, c.Width - 20, 3), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c.Accent, 0, 0);
        GearCard.Frame(new Rect(18, 18, 64, 64), DialogTheme.Raised, DialogTheme.Border, 8);
        MoonshardIconOverlay.Draw(new Rect(23, 23, 54, 54), c.Icon, c.Item.Equipment, female);
        float text = c.Width - 115, y = c.HeaderHeight;
        // Both exquisite and fine tones colour the name with the accent; all others use plain text
        // colour.
        bool exquisite = (string)c.Item.Card?["tone"] == "exquisite" || (string)c.Item.Card?["tone"] == "fine";
        Label(new Rect(97, 18, text, c.NameHeight), c.Item.Name, heading, exquisite ? c.Accent : DialogTheme.Text);
        float subtitleY = 18 + c.NameHeight + 7;
        Label(new Rect(97, subtitleY, text, c.SubtitleHeight), c.Subtitle, small, Muted);
        subtitleY += c.SubtitleHeight + 7;
        // Context gets whatever header height remains below the subtitle.
        if (!string.IsNullOrEmpty(c.Context)) Label(new Rect(97, subtitleY, text, c.HeaderHeight - subtitleY), c.Context, small, Muted);
        Line(c.HeaderHeight, c.Width);

        float top = c.HeaderHeight + 16, inner = c.Width - 36;
        for (int i = 0; i < c.Stats.Count; i++)
        {
            Stat s = c.Stats[i];
            float w = (inner - 10) / 2;
            // Index parity picks the column and i / 2 the row; e.g. the third stat (i = 2) sits in
            // the left column of the second row, at top + 66.
            Rect tile = new(18 + i % 2 * (w + 10), top + i / 2 * 66, w, 60);
            GearCard.Frame(tile, DialogTheme.Raised, DialogTheme.Raised, 7);
            Label(new Rect(tile.x + 12, tile.y + 9, w - 24, 18), s.Label, small, Muted);
            Label(new Rect(tile.x + 12, tile.y + 29, w - 24, 26), s.Value, value, s.Positive ? Green : DialogTheme.Text);
        }
        if (c.Stats.Count > 0) top += 66 * Mathf.CeilToInt(c.Stats.Count / 2f);

        if (c.GemHeight > 0)
        {
            top += 16;
            // Gem box fill and border are the base colour tinted 9% and 32% toward the gem colour.
            GearCard.Frame(new Rect(18, top, inner, c.GemHeight), Color.Lerp(DialogTheme.Base, c.GemColor, .09f), Color.Lerp(DialogTheme.Base, c.GemColor, .32f), 8);
            // A missing or destroyed texture converts to false, so no gem icon is drawn then.
            if (c.GemIcon) GUI.DrawTexture(new Rect(30, top + 12, 33, 33), c.GemIcon, ScaleMode.ScaleToFit);
            float gemText = inner - 69;
            Label(new Rect(75, top + 12, gemText, c.GemNameHeight), c.GemName, body, c.GemColor);
            // The detail starts 4 below the name, matching Measure's + 4.
            Label(new Rect(75, top + 16 + c.GemNameHeight, gemText, c.GemHeight - 24 - c.GemNameHeight), c.GemDetail, body, DialogTheme.Text);
            top += c.GemHeight;
        }
        if (c.SectionHeight > 0) { Label(new Rect(18, top + 18, inner, c.SectionHeight - 28), c.Section, section, DialogTheme.Gold); top += c.SectionHeight; }
        for (int i = 0; i < c.Actions.Count; i++)
        {
            Label(new Rect(18, top, 18, c.ActionHeights[i]), "✓", body, Green);
            Label(new Rect(40, top, inner - 22, c.ActionHeights[i]), c.Actions[i], body, DialogTheme.Text);
            top += c.ActionHeights[i];
        }
        if (c.BodyHeight > 0) { Label(new Rect(18, top, inner, c.BodyHeight), c.Body, body, DialogTheme.Text); top += c.BodyHeight; }
        if (c.NoteHeight > 0) { Label(new Rect(18, top + 12, inner, c.NoteHeight - 12), c.Note, small, Muted); top += c.NoteHeight; }
        if (!string.IsNullOrEmpty(c.Footer))
        {
            // The footer divider sits 16 below the last content, and the label fills the rest of
            // the card height.
            top += 16; Line(top, c.Width);
            Label(new Rect(18, top + 11, inner, c.Height - top - 11), c.Footer, small, DialogTheme.Gold);
        }
    }

    /// <summary>
    /// Draws a 1 high, full-width divider in the border colour.
    /// </summary>
    private static void Line(float y, float width) => GUI.DrawTexture(new Rect(0, y, width, 1), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Border, 0, 0);
}
