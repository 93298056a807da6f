/*
 * Draws an item icon into an IMGUI slot and, for items whose armorShard flag is true, adds a gem
 * texture behind the artwork and a short shadowed text label in the bottom-left corner. The gem
 * texture and the male and female label contents are built once per item JObject and cached. All
 * placement comes from a centred square whose side is the smaller of the rect's width and height,
 * so the layout scales with slot size.
 */
using Veldador.Game;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Veldador.Game
{
/// <summary>Composite static armor art and keep its body/gem local placement proportional at any slot size.</summary>
internal sealed class MoonshardIconOverlay
{
    /// <summary>
    /// Keyed weakly by JObject reference, so an entry is dropped once its item is collected, and a
    /// new JObject with the same content gets a new overlay.
    /// </summary>
    static readonly ConditionalWeakTable<JObject, MoonshardIconOverlay> cache = new ConditionalWeakTable<JObject, MoonshardIconOverlay>();
    readonly Texture2D gem;
    readonly GUIContent male, female;
    static GUIStyle label, shadow;
    MoonshardIconOverlay(JObject shard)
    {
        gem = MoonshardVisuals.Icon(shard["bundledGem"] is JObject bundled ? (string)bundled["moonshard"] : null);
        var text = (string)shard["slot"] switch { "arms" => ("H", "H"), "gloves" => ("G", "G"), "boots" => ("Bt", "Bt"), "belt" => ("Bl", "Bl"), "harness" => ("J", "Co"), "weapon" => ("K", "K"), "offhand" => ("Ca", "P"), _ => ("", "") };
        male = new GUIContent(text.Item1);
        female = text.Item1 == text.Item2 ? male : new GUIContent(text.Item2);
    }
    internal static void Draw(Rect area, Texture artwork, JObject item, bool isFemale)
    {
        if (Event.current.type != EventType.Repaint) return;
        var overlay = (bool?)item?["armorShard"] == true ? cache.GetValue(item, Create) : null;
        float size = Mathf.Min(area.width, area.height);
        float left = area.center.x - size * 0.5f, top = area.center.y - size * 0.5f;
        // The gem is drawn before the artwork so the artwork covers it. With size 60 the gem rect
        // is left+17.4, top+3.9, 43.8 square, and 0.29+0.73 lets it reach slightly past the
        // square's right edge.
        if (overlay != null && overlay.gem) GUI.DrawTexture(new Rect(left + size * 0.29f, top + size * 0.065f, size * 0.73f, size * 0.73f), overlay.gem, ScaleMode.ScaleToFit);
        if (artwork) GUI.DrawTexture(area, artwork, ScaleMode.ScaleToFit);
        if (overlay == null) return;
        var text = isFemale ? overlay.female : overlay.male;
        if (text.text.Length == 0) return;
        label = label ?? new GUIStyle(DialogTheme.Body) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset(), wordWrap = false };
        shadow = shadow ?? new GUIStyle(label) { normal = { textColor = new Color(0f, 0f, 0f, 0.88f) } };
        // With size 60 the font is round(18.6)=19, and size 20 gives 6, which is clamped up to 10.
        label.fontSize = shadow.fontSize = Mathf.Clamp(Mathf.RoundToInt(size * 0.31f), 10, 20);
        var height = label.fontSize + 4f;
        var rect = new Rect(left, top + size - height, label.CalcSize(text).x + 5f, height);
        var offset = rect; offset.position += Vector2.one;
        shadow.Draw(offset, text, false, false, false, false);
        GUI.Label(rect, text, label);
    }
    static MoonshardIconOverlay Create(JObject shard) => new MoonshardIconOverlay(shard);
}
}
