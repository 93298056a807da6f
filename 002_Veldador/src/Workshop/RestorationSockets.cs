/*
 * Draws the socket-fitting screen: a count of fitted sockets over all equipped items, then one
 * card per equipment slot listing each socket with its gem, a Fit button and the fitting cost. Fit
 * presses go to the caller's command callback as moon-socket. ShardTooltip holds one static hover
 * text for the whole GUI pass: an Overlay created before drawing clears it, Mark calls made while
 * drawing set it from hovered rects, and disposing the Overlay draws the box on Repaint, so the
 * Overlay has to wrap the drawing code.
 */
using System.Linq;
using Veldador.Game;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Workshop
{
    internal sealed class RestorationSocketCards
    {
        /// <summary>
        /// Wraps a deep copy of the shard catalog under "moonshards" for ArmorPresentation when
        /// working out armor values and gem ranks.
        /// </summary>
        readonly JObject armorCatalog;
        readonly MooncraftDescriptions definitions = new MooncraftDescriptions();
        internal RestorationSocketCards()
        {
            armorCatalog = new JObject { ["moonshards"] = definitions.Catalog.DeepClone() };
        }
        internal static global::Veldador.Game.ArmorPresentation.Item[] Equipped(JObject state)
        {
            return SocketLoadout.Equipped(state);
        }
        internal void Draw(JObject state, string owner, System.Action<string, JObject> command)
        {
            GUILayout.Label("Moonshard sockets", DialogTheme.Heading);
            // Returns early without state, or when mooncraft is not unlocked or its unlocked flag
            // is missing.
            if (state == null) { GUILayout.Label("Sign in to load your Keeper’s armor."); return; }
            if (!((bool?)(state["mooncraft"] as JObject)?["unlocked"] ?? false))
            { GUILayout.Label("Speak to Jonas: A place for moonlight. He teaches you to socket armor.", DialogTheme.Body); return; }
            GUILayout.Label("Your equipped armor and weapons. Fit sockets without changing stats or existing shards. Attune and set shards at the Lapidary desk.", DialogTheme.Body);
            var equipped = Equipped(state);
            // Totals socket slots over every equipped item; filled counts sockets that exist, with
            // or without a gem.
            int sockets = equipped.Where(item => item != null)
                .Sum(item => WorkshopSockets.Labels(item.Slot, state).Length);
            int filled = equipped.Where(item => item != null)
                .Sum(item => ArmorPresentation.Sockets(item.Data).Count(socket => socket != null));
            GUILayout.Space(8f);
            GUILayout.Label($"{filled} / {sockets} sockets fitted", DialogTheme.Body);
            GUILayout.Space(12f);
            // Card height is 368 plus 42 per fitting cost entry, e.g. three entries give 494.
            float height = 368f
                + ((JObject)definitions.Catalog["socket"]).Count * 42;
            float total = SocketLoadout.Height(height);
            Rect area = GUILayoutUtility.GetRect(1040f, 10000f, total, total);
            for (int i = 0; i < equipped.Length; i++)
            {
                // SocketLoadout.Card places the card relative to the origin, so the reserved
                // area's position is added.
                Rect rect = SocketLoadout.Card(area.width, 0f, height, i);
                rect.position += area.position;
                Card(rect, equipped[i],
                    ArmorPresentation.Label(SocketLoadout.Slots[i], state), state, command);
            }
        }
        internal static int Owned(JObject state, string key)
        {
            return WorkshopResources.Owned(state, key);
        }
        internal static bool CanAfford(JObject state, JObject cost)
        {
            return WorkshopRequirements.CanAfford(state, cost);
        }
        void Card(Rect rect, ArmorPresentation.Item item, string slot, JObject state, System.Action<string, JObject> command)
        {
            using (new GUI.GroupScope(rect))
            {
                MooncraftTheme.Box(new Rect(0f, 0f, rect.width, rect.height),
                    ArmorQualityStyle.Fill(item?.Data), DialogTheme.Border);
                ArmorQualityStyle.Stripe(new Rect(0f, 0f, rect.width, rect.height), item?.Data);
                float inner = rect.width - 20f;
                MooncraftTheme.Text(new Rect(10f, 12f, inner, 48f), item?.Name ?? slot, 16,
                    ArmorQualityStyle.Text(item?.Data), bold: true);
                if (item == null)
                {
                    MooncraftTheme.Text(new Rect(10f, 70f, inner, 80f),
                        "Not equipped\nEquip armor in Your Keeper first.", 13,
                        DialogTheme.Muted);
                    return;
                }
                // Items with a level show "Level N"; items without one are labelled "Crafted".
                string quality = item.Data["level"] != null ? "Level " + item.Data["level"] : "Crafted";
                MooncraftTheme.Text(new Rect(10f, 66f, inner, 24f),
                    $"{ArmorPresentation.Armor(item, armorCatalog):0.##} armor · {quality}", 13, DialogTheme.Gold);
                string[] labels = WorkshopSockets.Labels(item.Slot, state);
                int fitted = ArmorPresentation.Sockets(item.Data).Count(socket => socket != null);
                MooncraftTheme.Text(new Rect(10f, 96f, inner, 36f),
                    $"Equipped · {fitted}/{labels.Length} fitted", 13, DialogTheme.Muted);
                var overview = (JObject)definitions.Catalog["socket"];
                int credits = (int?)item.Data["fittingCredits"] ?? 0;
                // A free fitting credit allows fitting even when the materials cannot be afforded.
                bool canFit = credits > 0 || CanAfford(state, overview);
                for (int i = 0; i < labels.Length; i++)
                {
                    const float start = 142f, step = 80f;
                    // Rows start at 142 and step 80, e.g. socket 1 sits at 222 with its divider 8
                    // px above.
                    float y = start + i * step;
                    JObject socket = WorkshopSockets.Socket(item.Data, i);
                    string effect = (string)socket?["moonshard"];
                    bool filled = !string.IsNullOrEmpty(effect);
                    MooncraftTheme.Fill(new Rect(10f, y - 8f, inner, 1f), DialogTheme.Border);
                    MooncraftTheme.Text(new Rect(10f, y, inner, 32f), labels[i], 13, DialogTheme.Text);
                    // Filled sockets show the effect icon; otherwise "+" marks an unfitted socket
                    // and "◇" a fitted empty one.
                    if (filled) MooncraftTheme.Image(new Rect(8f, y + 34f, 24f, 24f), "socket-" + effect);
                    else MooncraftTheme.Text(new Rect(10f, y + 31f, 22f, 28f), socket == null ? "+" : "◇",
                        22, DialogTheme.Gold);
                    // The text is narrowed by 46 px when a Fit button shares the row.
                    MooncraftTheme.Text(new Rect(34f, y + 36f, inner - 24f - (socket == null ? 46 : 0), 34f),
                        filled ? definitions.Name(effect) + " · " + ArmorPresentation.Rank(socket, armorCatalog)
                        : socket == null ? "Not fitted" : "Fitted · empty", 12,
                        filled ? definitions.Color(effect) : DialogTheme.Muted);
                    if (socket == null && MooncraftTheme.Button(new Rect(rect.width - 54f, y + 31f, 44f, 32f),
                        "Fit", canFit))
                        command("moon-socket", new JObject
                        {
                            ["armorId"] = item.Legacy ? "leatherVest" : item.Id,
                            ["socketIndex"] = i
                        });
                    // Over a disabled Fit button, the tooltip lists the missing materials.
                    if (socket == null && !canFit) ShardTooltip.Mark(new Rect(rect.width - 54f, y + 31f, 44f, 32f),
                        WorkshopRequirements.Missing(state, overview));
                    if (filled) ShardTooltip.Mark(new Rect(10f, y, inner, 70f),
                        definitions, effect, ArmorPresentation.Rank(socket, armorCatalog),
                        weapon: false,
                        offhand: false);
                }
                MooncraftTheme.Fill(new Rect(10f, 306f, inner, 1f), DialogTheme.Border);
                // Footer priority: all sockets fitted, then free credits, then the per-socket cost
                // rows with a ready or missing line.
                if (fitted == labels.Length) { MooncraftTheme.Text(new Rect(10f, 316f, inner, 24f), "All sockets fitted", 13, DialogTheme.Text); return; }
                if (credits > 0)
                {
                    MooncraftTheme.Text(new Rect(10f, 316f, inner, 60f),
                        $"Free fittings: {credits}. Fit uses one credit.", 13, DialogTheme.Gold);
                    return;
                }
                MooncraftTheme.Text(new Rect(10f, 316f, inner, 20f), "Cost per socket: have / need", 12, DialogTheme.Gold);
                WorkshopRequirements.DrawRows(new Rect(10f, 342f, inner,
                    overview.Count * 42), state, overview);
                MooncraftTheme.Text(new Rect(10f, rect.height - 26f, inner, 22f),
                    canFit ? "Ready to fit" : "Missing materials shown above", 12,
                    canFit ? DialogTheme.Text : WorkshopRequirements.MissingColor);
            }
        }
    }

    internal static class ShardTooltip
    {
        /// <summary>
        /// Hover text for the current GUI pass, shared by all Mark calls and read by
        /// Overlay.Dispose.
        /// </summary>
        static string hovered;
        internal static string Description(MooncraftDescriptions data, string effect, int rank)
        {
            // Rank is held within 1..MaxRank, and " · " separators in the description become line
            // breaks.
            rank = Mathf.Clamp(rank, 1, data.MaxRank);
            return MooncraftCombination.Label(data, MooncraftCombination.Key(effect, rank)) + "\n"
                + data.Description(effect, rank).Replace(" · ", "\n");
        }
        internal static void Mark(Rect bounds, MooncraftDescriptions data, string effect, int rank,
            bool weapon = false, bool offhand = false)
        {
            if (bounds.Contains(Event.current.mousePosition))
                hovered = weapon ? WeaponPresentation.Effect(new JObject
                { ["moonshard"] = effect, ["rank"] = rank }, offhand) : Description(data, effect, rank);
        }
        internal static void Mark(Rect bounds, string text)
        {
            if (bounds.Contains(Event.current.mousePosition)) hovered = text;
        }
        internal static void Restrict(Rect viewport)
        {
            // Clears the hover when the mouse is outside the viewport, so rects scrolled out of
            // view cannot show a tooltip.
            if (!viewport.Contains(Event.current.mousePosition)) hovered = null;
        }
        internal sealed class Overlay : System.IDisposable
        {
            internal Overlay() { hovered = null; }
            public void Dispose()
            {
                if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(hovered)) return;
                // Screen size is divided by the GUI matrix scale to get GUI units; the 0.01 floor
                // avoids dividing by zero.
                float scale = Mathf.Max(0.01f, GUI.matrix.lossyScale.x);
                float screenWidth = Screen.width / scale, screenHeight = Screen.height / scale;
                float width = Mathf.Min(300f, screenWidth - 16f);
                float height = MooncraftTheme.Label(15, false).CalcHeight(
                    new GUIContent(hovered), width - 24f) + 24f;
                Vector2 mouse = Event.current.mousePosition;
                // The box sits 18 px right of the mouse and is kept 8 px inside the screen.
                float x = Mathf.Clamp(mouse.x + 18f, 8f, screenWidth - width - 8f);
                float y = mouse.y + 22f;
                // Flips above the cursor when it would run past the bottom, e.g. screen 720,
                // mouse.y 650, height 100: 672 + 100 > 712, so y becomes 538.
                if (y + height > screenHeight - 8f) y = mouse.y - height - 12f;
                y = Mathf.Clamp(y, 8f, Mathf.Max(8f, screenHeight - height - 8f));
                bool on = GUI.enabled;
                // Enabled for the draw so the tooltip is not shown dimmed inside a disabled area,
                // then restored.
                GUI.enabled = true;
                MooncraftTheme.Box(new Rect(x, y, width, height), DialogTheme.Base,
                    DialogTheme.Gold);
                MooncraftTheme.Text(new Rect(x + 12f, y + 12f, width - 24f, height - 24f),
                    hovered, 15, DialogTheme.Text);
                GUI.enabled = on;
            }
        }
    }
}
