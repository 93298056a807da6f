/*
 * Builds the immediate-mode GUI cards that describe gear and bag items, measuring and drawing them
 * with the same geometry. GearCard.For turns an item's JSON data and the HUD snapshot into a
 * cached card holding ready-made strings: name, level, rating, socket rows, and, for moonshards, a
 * before/after comparison with the worn item plus an outcome sentence. Height reserves layout
 * space and Draw paints that space on repaint events, and both share Header and Row so their
 * numbers agree. GemTooltipCard builds its text once per inventory item and reuses GearCard.Frame
 * for its notched panels. GemTooltipCard.Height creates that card's text styles, so it must run
 * before GemTooltipCard.Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Veldador.UI;
using Veldador.Workshop;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Character-sheet card for a piece of gear, socketed gems included.</summary>
    internal sealed class GearCard
    {
        /// <summary>
        /// Green for a higher stat and red for a lower one, used both in the shard comparison's
        /// rich text and in DrawStatChange.
        /// </summary>
        private static readonly Color32 GainColor = new Color32(109, 238, 145, 255);
        private static readonly Color32 LossColor = new Color32(255, 130, 130, 255);
        /// <summary>
        /// One card per item JSON object, held weakly so a card goes away with its item data; For
        /// refills a reused card in place.
        /// </summary>
        private static readonly ConditionalWeakTable<JObject, GearCard> cache = new();

        /// <summary>
        /// Returns the cached card unchanged when its inputs still match, or else rebuilds every
        /// field from the item and the snapshot. The card object itself is shared, so callers
        /// should not hold its state across calls with different models.
        /// </summary>
        internal static GearCard For(ArmorPresentation.Item item, HudSnapshot model)
        {
            // The match test compares the catalog by reference, and the female flag and worn state
            // by value. Shards also depend on the whole player state because their comparison uses
            // the currently worn item. A card without a portrait is rebuilt while the item has a
            // shopColor, so a missing portrait can appear later.
            var card = cache.GetOrCreateValue(item.Data);
            var female = EquipmentLabels.Female(model.State);
            var shard = (bool?)item.Data["armorShard"] == true;
            if (card.catalog == model.Catalog && card.data != null && card.female == female && card.worn == item.Equipped
                && (!shard || card.shardState == model.State)
                && ((bool)card.portrait || item.Data["shopColor"] == null))
            {
                return card;
            }
            card.shardState = shard ? model.State : null;
            card.data = item.Data;
            card.catalog = model.Catalog;
            card.female = female;
            card.worn = item.Equipped;
            // Quality is stripped from the displayed name unless the item is a named drop, e.g.
            // "Fine Wool Hood" with quality "fine" becomes "Wool Hood". The comparison ignores
            // case.
            card.name = item.Name;
            var quality = WeaponPresentation.Quality(item.Data);
            if ((bool?)item.Data["namedDrop"] != true && !string.IsNullOrEmpty(quality)
                && card.name.StartsWith(quality + " ", StringComparison.OrdinalIgnoreCase))
            {
                card.name = card.name[(quality.Length + 1)..];
            }
            card.level = ArmorPresentation.RequiredLevel(item.Data).ToString() ?? "";
            // The final false argument is passed unchanged to EquipmentPortraitIcons.Get.
            card.portrait = EquipmentPortraitIcons.Get(item.Data, item.Slot, female, model.State, false);
            var weapon = item.Slot == "weapon";
            var offHand = item.Slot == "offhand";
            // Off-hands show their guardRating (0 when absent), weapons show base damage, and all
            // other slots show armor with at most one decimal, e.g. 12.25 → "12.2" or 8 → "8".
            card.rating = offHand
                ? ((int?)item.Data["guardRating"] ?? 0).ToString()
                : weapon ? WeaponPresentation.BaseDamage(item.Data).ToString()
                : string.Format("{0:0.#}", ArmorPresentation.Armor(item, model.Catalog));
            card.restriction = VampireCoatEquipment.IsCoat(item.Data) || KeeperApparelStyle.IsBrooch(item.Data) ? KeeperApparelStyle.Restriction(item.Data) : null;
            // Socket rows and the comparison are cleared before any branch runs, so a shard card
            // never keeps rows from an earlier build.
            card.sockets.Clear();
            card.comparison = null;
            // Shards put the quality back in front with its first letter capitalised ("fine" →
            // "Fine ..."), take their rating from the raw slot baseline, and skip the socket rows.
            // Their restriction line carries the outcome text instead.
            if (shard)
            {
                if (!string.IsNullOrEmpty(quality))
                {
                    card.name = char.ToUpperInvariant(quality[0]) + quality[1..] + " " + card.name;
                }
                card.rating = ShardRating(item.Data, item.Slot).ToString("0.#");
                card.restriction = ShardOutcome(item, model, out card.comparison);
                return card;
            }
            var sockets = ArmorPresentation.Sockets(item.Data);
            foreach (var socket in sockets)
            {
                // A null socket entry means the socket is not fitted. It gets a row only when the
                // item is worn, pointing the player to Tailoring.
                if (socket == null || socket.Type == JTokenType.Null)
                {
                    if (item.Equipped) card.sockets.Add((null, "Socket not fitted", "", "Fit at Tailoring"));
                    continue;
                }
                var gem = (string)socket["moonshard"];
                if (string.IsNullOrEmpty(gem)) { card.sockets.Add((null, "Empty socket", "", "")); continue; }
                // Any missing level of the catalog path leaves the attunement null. Its name then
                // falls back to the gem id, and every armor bonus reads as zero.
                var attunement = model.Catalog["moonshards"]?["attunements"]?[gem];
                var socketRank = ArmorPresentation.Rank(socket, model.Catalog);
                var effects = new List<string>();
                if (offHand) { effects.Add(GuardPresentation.RankDetail(gem, socketRank)); }
                else if (weapon) { effects.Add(WeaponPresentation.CardEffect(socket)); }
                else
                {
                    // The units array and ArmorPresentation.Effects are paired by index. Each
                    // bonus is multiplied by the socket rank and shown only when non-zero, e.g. a
                    // bonus of 1.5 at rank 2 gives "+3 armor".
                    for (var i = 0; i < units.Length; i++)
                    {
                        var value = (double?)attunement?["bonuses"]?[ArmorPresentation.Effects[i]] * socketRank ?? 0.0;
                        if (value != 0.0) effects.Add(string.Format("+{0:0.#}", value) + units[i]);
                    }
                }
                // Combined moonshards, marked by componentRanks, get no rank line. Otherwise 2, 3
                // and 4 map to II, III and IV, and any other rank reads as I.
                var ranks = attunement?["componentRanks"] != null ? "" : socketRank == 4 ? " IV" : socketRank == 3 ? " III" : socketRank == 2 ? " II" : " I";
                // The row's kind is the gem id used to look up its icon when drawing. Empty and
                // unfitted rows set it to null, so they draw no icon.
                card.sockets.Add((gem, (string)attunement?["name"] ?? gem, ranks.Length == 0 ? "" : "Rank" + ranks, string.Join(" · ", effects)));
            }
            return card;
        }

        // Shards use the unmodified item baseline of their slot, including a fitted offhand's Guard.
        private static double ShardRating(JObject item, string slot)
            => slot == "weapon"
                ? WeaponPresentation.BaseDamage(item)
                : (double?)item[slot == "offhand" ? "guardRating" : "armor"] ?? 0.0;

        /// <summary>
        /// Builds the shard's outcome sentence and, through comparison, the before → after line
        /// against the item worn in the same slot. If nothing is worn there, it returns only a
        /// prompt and leaves comparison null.
        /// </summary>
        private static string ShardOutcome(ArmorPresentation.Item shard, HudSnapshot model, out string comparison)
        {
            comparison = null;
            var slot = shard.Slot;
            var current = ArmorPresentation.Equipped(model.State, slot);
            // Arms fall back to the first equipped legacy item when the arms slot itself is empty.
            if (current == null && slot == "arms")
                current = ArmorPresentation.Items(model.State, false).FirstOrDefault(i => i.Legacy && i.Equipped)?.Data;
            var article = EquipmentLabels.Slot(slot, EquipmentLabels.Female(model.State)).ToLowerInvariant();
            if (current == null) return "Wear your " + article + " to apply this moonshard.";
            var label = slot == "weapon" ? "base damage" : slot == "offhand" ? "Guard" : "base armor";
            var before = ShardRating(current, slot);
            var after = ShardRating(shard.Data, slot);
            var change = after - before;
            // Example: worn armor 12 and shard 15.5 give change 3.5, shown as "+3.5" wrapped in a
            // green color tag. The line reads "<slot>: 12 → 15.5 base armor (+3.5)." and needs
            // rich text to be enabled on the drawing style.
            var delta = change == 0 ? "no change" : change.ToString("+0.#;-0.#;0");
            if (change != 0) delta = "<color=#" + ColorUtility.ToHtmlStringRGB(change > 0 ? GainColor : LossColor) + ">" + delta + "</color>";
            comparison = string.Format("{0}: {1:0.#} → {2:0.#} {3} ({4}).", article, before, after, label, delta);
            var outcome = "";
            // The credit path applies only to quest shards that bundle a gem. For those, an
            // unfitted socket can take the gem at no cost.
            var creditEligible = (string)shard.Data["source"] == "quest" && shard.Data["bundledGem"] as JObject != null;
            var creditFits = false;
            if (shard.Data["bundledGem"] is JObject gift)
            {
                var gem = (string)gift["moonshard"];
                int? giftRank = (int?)gift["rank"];
                // The bundled rank is clamped to 1–4. The bag key leaves rank 1 as the bare gem id
                // and adds "@rank" for higher ranks, e.g. "gem@3".
                var rank = Mathf.Clamp(giftRank ?? 1, 1, 4);
                var key = rank == 1 ? gem : gem + "@" + rank;
                var giftName = ((string)model.Catalog?["moonshards"]?["attunements"]?[gem]?["name"] ?? gem)
                    + " " + (rank == 4 ? "IV" : rank == 3 ? "III" : rank == 2 ? "II" : "I");
                var sockets = ArmorPresentation.Sockets(current).ToArray();
                // The first fitted socket with no gem is preferred. Only when there is none, and
                // the credit applies, is the first unfitted socket used and marked as a free
                // fitting. Socket numbers shown to the player count from 1.
                var empty = Array.FindIndex(sockets, s => s != null && string.IsNullOrEmpty((string)s["moonshard"]));
                if (empty < 0 && creditEligible) { empty = Array.FindIndex(sockets, s => s == null); creditFits = empty >= 0; }
                if (empty >= 0) outcome += creditFits
                        ? string.Format(" Fits socket {0} for free and inserts {1} immediately.", empty + 1, giftName)
                        : string.Format(" {0} will go into socket {1}.", giftName, empty + 1);
                else
                {
                    // With no usable socket, the gem goes to the bag. A stored count of 9999 or
                    // more in the player's shard counts makes the text ask the player to free
                    // space first.
                    var existing = (int?)model.State["mooncraft"]?["shards"]?[key];
                    if (existing >= 9999) outcome += " Make room for " + giftName + " in your bag before applying.";
                    else outcome += " " + giftName + " will go to your bag because " + (sockets.Any(s => s != null) ? "the fitted sockets are occupied." : "no socket is fitted.");
                }
            }
            // An explicit fittingCredit flag wins. Without it, only non-weapon shards of fine or
            // exquisite quality grant a credit.
            var explicitCredit = (bool?)shard.Data["fittingCredit"];
            var grantsCredit = explicitCredit.HasValue
                ? explicitCredit.Value
                : !WeaponPresentation.IsWeapon(shard.Data)
                    && ((string)shard.Data["quality"] is "fine" or "exquisite");
            // The credit line is left out when the bundled gem already uses the free fitting, so
            // the same credit is not promised twice.
            if (grantsCredit && !creditFits)
                outcome += " Grants one free socket fitting for this " + article + " at Tailoring.";
            // Each fragment starts with a space, so trimming drops the leading one, and an empty
            // outcome stays empty.
            return outcome.TrimStart();
        }

        /// <summary>
        /// Suffixes for the four armor bonus kinds. The loop in For runs over this array's length.
        /// </summary>
        private static readonly string[] units = { " armor", " max health", "% gathering luck", "% recovery outside combat" };

        /// <summary>
        /// Copies the basis style and removes padding, margin and offset so that text heights from
        /// CalcHeight match the rectangles Draw uses.
        /// </summary>
        private static GUIStyle Label(GUIStyle basis, int size, Color color)
            => new(basis) { fontSize = size, alignment = TextAnchor.UpperLeft, wordWrap = true, padding = new RectOffset(), margin = new RectOffset(), contentOffset = Vector2.zero, normal = { textColor = color } };

        /// <summary>
        /// Builds every text style at once on first use. The heading check is the guard, so all
        /// styles exist whenever heading does.
        /// </summary>
        private static void Styles()
        {
            if (heading != null) return;
            heading = Label(DialogTheme.Heading, 25, DialogTheme.Text);
            gemTitle = Label(DialogTheme.Heading, 18, DialogTheme.Text);
            small = Label(DialogTheme.Body, 14, DialogTheme.Text);
            comparisonText = Label(DialogTheme.Body, 18, DialogTheme.Text);
            comparisonText.fontStyle = FontStyle.Bold;
            comparisonText.richText = true;
            stat = Label(DialogTheme.Heading, 30, DialogTheme.Text);
            words = Label(DialogTheme.Body, 16, DialogTheme.Text);
            gold = Label(DialogTheme.Body, 13, DialogTheme.Gold);
            badge = Label(DialogTheme.Heading, 15, DialogTheme.Text);
            badge.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// One frame style per fill, edge and cut combination. Entries and their textures are kept
        /// for as long as the process runs.
        /// </summary>
        private static readonly Dictionary<(Color, Color, int), GUIStyle> frames = new Dictionary<(Color, Color, int), GUIStyle>();
        /// <summary>Panel with four notched corners, drawn from a cached nine-sliced texture.</summary>
        internal static void Frame(Rect r, Color fill, Color edge, int cut)
        {
            var key = (fill, edge, cut);
            if (!frames.TryGetValue(key, out var style))
            {
                var size = cut * 2 + 5;
                var pixels = new Color32[size * size];
                for (var y = 0; y < size; y++)
                    for (var x = 0; x < size; x++)
                    {
                        var left = Mathf.Min(x, size - 1 - x);
                        var bottom = Mathf.Min(y, size - 1 - y);
                        pixels[y * size + x] = (Color32)(left + bottom < cut ? Color.clear
                            : left == 0 || bottom == 0 || left + bottom == cut ? edge : fill);
                    }
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var square = tex;
                square.SetPixels32(pixels);
                // Uploads the pixels and makes the texture unreadable from the CPU, since it is
                // only sampled from then on.
                square.Apply(false, true);
                // A border of cut+1 keeps each notched corner at its real size, and only the
                // central 3-pixel band stretches to fit the rectangle.
                style = new GUIStyle { border = new RectOffset(cut + 1, cut + 1, cut + 1, cut + 1) };
                style.normal.background = square;
                frames.Add(key, style);
            }
            style.Draw(r, GUIContent.none, false, false, false, false);
        }

        /// <summary>
        /// Empty text takes no height, so optional lines cost nothing. The width is kept at least 1
        /// to avoid a zero or negative wrap width.
        /// </summary>
        private static float H(GUIStyle style, string s, float w)
            => string.IsNullOrEmpty(s) ? 0f : style.CalcHeight(new GUIContent(s), Mathf.Max(1f, w));
        /// <summary>
        /// Cards 290 px wide or wider use a 60 px photo, and narrower cards use 40 px.
        /// </summary>
        private static float Photo(float w) => w >= 290f ? 60f : 40f;

        // Shared card geometry: the live render and every height query use these two methods, not a second measurement.
        private float Header(float w)
            => Mathf.Max(Photo(w), H(heading, name, w - 44f - Photo(w)) + 25f);
        private float Row(float w, int i)
        {
            var s = sockets[i];
            var left = w - 88f; // Photo frame, gap and 16px padding on each side.
            // Each socket row is 17 px of spacing plus the larger of the 44 px gem frame and the
            // three stacked text lines.
            return 17f + Mathf.Max(44f, H(gemTitle, s.title, left) + H(small, s.ranks, left) + H(small, s.effects, left));
        }

        /// <summary>
        /// Must add up the same steps Draw takes: 16 px padding above and below, the header, a 10
        /// px gap and the 52 px rating row (62 in total), the socket rows, the comparison and
        /// restriction lines with 8 px each, and 32 px for the hint.
        /// </summary>
        public float Height(float w, bool hint = false)
        {
            Styles();
            var total = 32f + Header(w) + 62f;
            for (var i = 0; i < sockets.Count; ++i) total += Row(w, i);
            if (!string.IsNullOrEmpty(comparison)) total += H(comparisonText, comparison, w - 32f) + 8f;
            if (!string.IsNullOrEmpty(restriction)) total += H(small, restriction, w - 32f) + 8f;
            return total + (hint ? 32 : 0);
        }

        private static void Line(float x, float y, float w, Color color)
            => GUI.DrawTexture(new Rect(x, y, w, 1), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, 0f);

        public void Draw(Rect r, bool chosen = false, bool hint = false, Texture wornIcon = null)
        {
            // Draws only on repaint. Layout passes get their size from Height instead.
            if (Event.current.type != EventType.Repaint) return;
            Styles();
            var accent = ArmorQualityStyle.Accent(data);
            // An outer frame in the quality accent color, then an inner frame inset by 4 px whose
            // edge turns gold when the card is selected.
            Frame(r, DialogTheme.Base, accent, 9);
            Frame(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), DialogTheme.Base, chosen ? DialogTheme.Gold : DialogTheme.Border, 7);
            float x = r.x + 16, y = r.y + 16, W = r.width, w = W - 32;
            var s = Photo(W);
            var photo = new Rect(x, y, s, s);
            ArmorQualityStyle.Card(DialogTheme.Card, data, chosen).Draw(photo, GUIContent.none, false, false, false, false);
            // A supplied worn-item icon replaces the cached portrait for the photo.
            var art = wornIcon != null ? wornIcon : portrait;
            MoonshardIconOverlay.Draw(new Rect(x + 3, y + 3, s - 6, s - 6), art, data, female);
            var tx = x + s + 12;
            var tw = W - s - 44;
            var titleH = H(heading, name, tw);
            var hd = Header(W);
            // Centres the title and level block vertically inside the header, which is taller than
            // the text when the photo sets its height.
            var ty = y + (hd - titleH - 25) * .5f;
            GUI.Label(new Rect(tx, ty, tw, titleH), name, heading);
            // Narrow title columns, under 125 px, use the shorter "Level" label.
            var levelLabel = tw >= 125f ? "Requires level" : "Level";
            var labelW = small.CalcSize(new GUIContent(levelLabel)).x + 5f;
            GUI.Label(new Rect(tx, ty + titleH + 2, labelW, 22), levelLabel, small);
            var badgeRect = new Rect(tx + labelW, ty + titleH, 28, 22);
            Frame(badgeRect, DialogTheme.Raised, DialogTheme.Gold, 4);
            GUI.Label(badgeRect, level, badge);
            y += hd + 10f;
            Line(x, y, w, DialogTheme.Border);
            var weapon = (string)data["slot"] == "weapon";
            var glyph = new Rect(x, y + 11, 31, 31);
            // Weapons show their portrait as the stat glyph and other gear shows a shield. A
            // weapon without a portrait leaves the glyph empty.
            if (weapon && portrait) GUI.DrawTexture(glyph, portrait, ScaleMode.ScaleToFit);
            else if (!weapon) HudStatIcons.DrawShield(glyph);
            var rx = x + 39;
            // The rating label is sized to its text so the stat name can follow right after it.
            var rw = stat.CalcSize(new GUIContent(rating)).x + 8;
            GUI.Label(new Rect(rx, y + 3, rw, 44), rating, stat);
            GUI.Label(new Rect(rx + rw, y + 17, w - 39 - rw, 25), weapon ? "Base damage" : (string)data["slot"] == "offhand" ? "Guard" : "Armor", words);
            y += 52;
            for (var i = 0; i < sockets.Count; ++i)
            {
                var s2 = sockets[i];
                Line(x, y, w, DialogTheme.Border);
                var frame = new Rect(x, y + 8, 44, 44);
                Frame(frame, DialogTheme.Raised, DialogTheme.Gold, 10);
                if (s2.kind != null)
                {
                    var icon = Veldador.Workshop.MoonshardVisuals.Icon(s2.kind);
                    if (icon)
                        GUI.DrawTexture(new Rect(x + 4, y + 12, 36, 36), icon, ScaleMode.ScaleToFit);
                }
                tx = x + 56f;
                // Same text width as in Row: full width minus the 44 px frame, the 12 px gap and
                // the 16 px padding on each side.
                tw = W - 88f;
                var textY = y + 6f;
                DrawText(tx, ref textY, tw, s2.title, gemTitle);
                DrawText(tx, ref textY, tw, s2.ranks, small);
                DrawText(tx, ref textY, tw, s2.effects, small);
                // Advancing by Row rather than by the drawn text keeps each row in line with the
                // height Height reserved.
                y += Row(W, i);
            }
            if (!string.IsNullOrEmpty(comparison)) { DrawText(x, ref y, w, comparison, comparisonText); y += 8f; }
            if (!string.IsNullOrEmpty(restriction)) DrawText(x, ref y, w, restriction, small);
            if (hint)
            {
                // The hint is anchored to the bottom of the rectangle, inside the 32 px that
                // Height adds for it.
                Line(x, r.yMax - 37, w, DialogTheme.Border);
                GUI.Label(new Rect(x, r.yMax - 31, w, 23), Hint, gold);
            }
        }

        /// <summary>
        /// Draws a wrapped text block and moves y down by its height. Empty text draws nothing and
        /// leaves y unchanged.
        /// </summary>
        private static void DrawText(float x, ref float y, float w, string value, GUIStyle style)
        {
            if (string.IsNullOrEmpty(value)) return;
            var height = H(style, value, w);
            GUI.Label(new Rect(x, y, w, height), value, style);
            y += height;
        }

        /// <summary>
        /// Bold body text at least 18 pt, with the hover color kept the same so the label does not
        /// change under the mouse.
        /// </summary>
        private static GUIStyle ChangeStyle(Color color)
            => new(DialogTheme.Body) { fontSize = Mathf.Max(18, DialogTheme.Body.fontSize + 3), fontStyle = FontStyle.Bold, normal = { textColor = color }, hover = { textColor = color } };

        // Positive and negative are intentionally colored/signed; neutral remains the normal parchment text.
        internal static void DrawStatChange(double change, string unit)
        {
            // Each of the three styles is created on first use and reused after that.
            var style = change > 0 ? (gainText ??= ChangeStyle(GainColor))
                : change < 0 ? (lossText ??= ChangeStyle(LossColor))
                : (neutralText ??= ChangeStyle(DialogTheme.Text));
            // The sign is always shown for non-zero values, e.g. 3.04 → "+3", -1.5 → "-1.5" and 0
            // → "0".
            GUILayout.Label(change.ToString("+0.#;-0.#;0") + " " + unit, style);
        }

        // Captioned card for one side of an item comparison.
        internal static void Comparison(ArmorPresentation.Item item, string caption, HudSnapshot model, float w)
        {
            // Places a caption and a card in a vertical column of width w. A null item shows
            // "None" in place of the card.
            using (new GUILayout.VerticalScope(GUILayout.Width(w)))
            {
                GUILayout.Label(caption, DialogTheme.Small);
                if (item == null) { GUILayout.Label("None", DialogTheme.Body); return; }
                var card = For(item, model);
                // Reserves exactly the card's measured height so the GUILayout flow below stays
                // aligned with the drawn card.
                var rect = GUILayoutUtility.GetRect(w, card.Height(w), GUILayout.Width(w));
                card.Draw(rect, false, wornIcon: item.Equipped ? model.WornPortraits?.Get(item.Slot) : null);
                // The weapon summary tooltip appears only for unequipped weapons, and only when
                // the mouse is over the card during a repaint.
                if (!item.Equipped && item.Slot == "weapon"
                    && Event.current.type == EventType.Repaint && rect.Contains(Event.current.mousePosition))
                    KeeperEquipmentTooltip.Hover(rect, WeaponPresentation.Summary(item.Data));
            }
        }

        private static GUIStyle heading, small, stat, badge, words, gemTitle, gold, comparisonText, gainText, lossText, neutralText;
        private JObject data, catalog, shardState;
        private bool female, worn;
        /// <summary>
        /// One tuple per socket row. kind is the gem id or null, and ranks or effects can be empty,
        /// in which case they take no height.
        /// </summary>
        private readonly List<(string kind, string title, string ranks, string effects)> sockets = new List<(string, string, string, string)>();
        private string name, level, rating, restriction, comparison;
        private Texture2D portrait;
        private const string Hint = "Right-click to equip";
    }

    /// <summary>Read-only tooltip card for gems, shards and other bag items.</summary>
    internal sealed class GemTooltipCard
    {
        /// <summary>
        /// Created on first use by a shard item and shared by all tooltip cards.
        /// </summary>
        private static MooncraftDescriptions catalog;
        /// <summary>
        /// Each inventory item object gets its card built once by Make, and that card is never
        /// rebuilt for the same object.
        /// </summary>
        private static readonly ConditionalWeakTable<HudInventory.Item, GemTooltipCard> cache = new();
        private static GUIStyle title, body, gold;
        private string name, subtitle, crafting = Raw, caption = "Crafting", armor, weapon, guard;
        private Color accent;
        private Texture2D icon;
        private const string Raw = "Attune at the Lapidary workbench to create a gemstone.";

        private static GUIStyle TextStyle(GUIStyle basis, int size, Color color)
            => new(basis) { fontSize = size, wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(), normal = { textColor = color } };

        /// <summary>
        /// Starts from crafting-material defaults. Raw shards return these as they are, moondust
        /// changes only the crafting text, and other non-shard kinds show their own kind and
        /// description.
        /// </summary>
        private static GemTooltipCard Make(HudInventory.Item item)
        {
            var result = new GemTooltipCard { name = item.Name, subtitle = "Crafting material", accent = DialogTheme.Border, icon = HudInventoryExtras.Icon(item.Id) };
            if (item.Key == "raw-shard") return result;
            if (item.Id == "moondust") { result.crafting = "Bring to the Butcher or Gardener to prepare spicy meals."; return result; }
            if (item.Kind != "Shard")
            {
                result.subtitle = item.Kind;
                result.crafting = item.Description;
                result.caption = item.Kind == "Food" ? "Effect" : "Details";
                if (item.Data != null) result.accent = ArmorQualityStyle.Accent(item.Data);
                return result;
            }
            catalog ??= new MooncraftDescriptions();
            // Shard keys are read as colon-separated fields, with the attunement in field 1 and
            // the rank in field 2. A key with fewer fields, or a rank that is not an integer,
            // throws here.
            var parts = item.Key.Split(':');
            var attunement = parts[1];
            var rank = int.Parse(parts[2]);
            result.name = catalog.Name(attunement);
            result.accent = catalog.Color(attunement);
            result.subtitle = catalog.Effects[attunement]?["componentRanks"] != null ? "Combined moonshard" : rank == 4 ? "Rank IV" : rank == 3 ? "Rank III" : rank == 2 ? "Rank II" : "Rank I";
            result.armor = item.Description;
            result.guard = GuardPresentation.RankDetail(attunement, rank);
            if (WeaponPresentation.Allowed(attunement))
                result.weapon = WeaponPresentation.CardEffect(new JObject { ["moonshard"] = attunement, ["rank"] = rank });
            return result;
        }

        private static float H(string text, GUIStyle style, float width)
            => style.CalcHeight(new GUIContent(text), Mathf.Max(1f, width));
        private float Header(float width)
            => Mathf.Max(58f, H(name, title, width - 102f) + H(subtitle, body, width - 102f) + 3f);
        private static float RowHeight(string value, float width)
            => 30f + H(value, body, width - 32f);

        /// <summary>
        /// Creates the shared text styles and must be called before Draw, which uses them without
        /// creating them. The 66 px covers the top offset, the gap after the header and the footer
        /// line.
        /// </summary>
        public static float Height(HudInventory.Item item, float width)
        {
            title ??= TextStyle(DialogTheme.Heading, 24, DialogTheme.Text);
            body ??= TextStyle(DialogTheme.Body, 15, DialogTheme.Text);
            gold ??= TextStyle(DialogTheme.Body, 14, DialogTheme.Gold);
            var card = cache.GetValue(item, Make);
            // Shards show their armor description, and other items show the crafting or detail
            // text.
            var description = card.armor ?? card.crafting;
            return card.Header(width) + 66f + (string.IsNullOrEmpty(description) ? 0f : RowHeight(description, width))
                + (card.weapon == null ? 0f : RowHeight(card.weapon, width))
                + (card.guard == null ? 0f : RowHeight(card.guard, width));
        }

        private static void Rule(Rect r, float y)
            => GUI.DrawTexture(new Rect(r.x + 16, y, r.width - 32, 1), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, DialogTheme.Border, 0, 0);
        private static float Row(Rect r, float y, string caption, string value)
        {
            Rule(r, y);
            GUI.Label(new Rect(r.x + 16, y + 4, r.width - 32, 20), caption, gold);
            GUI.Label(new Rect(r.x + 16, y + 23, r.width - 32, H(value, body, r.width - 32)), value, body);
            return y + RowHeight(value, r.width);
        }

        /// <summary>
        /// An explicit portrait replaces the item's icon, and nothing is drawn in the frame when
        /// neither exists.
        /// </summary>
        public static void Draw(Rect r, HudInventory.Item item, bool socketed = false, Texture portrait = null)
        {
            var card = cache.GetValue(item, Make);
            GearCard.Frame(r, DialogTheme.Base, card.accent, 9);
            GearCard.Frame(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), DialogTheme.Base, DialogTheme.Border, 7);
            float x = r.x + 16, y = r.y + 14, w = r.width - 102;
            GearCard.Frame(new Rect(x, y, 56, 56), DialogTheme.Raised, card.accent, 8);
            var art = portrait ? portrait : card.icon;
            if (art) GUI.DrawTexture(new Rect(x + 3, y + 3, 50, 50), art, ScaleMode.ScaleToFit);
            var titleHeight = H(card.name, title, w);
            GUI.Label(new Rect(x + 68, y, w, titleHeight), card.name, title);
            GUI.Label(new Rect(x + 68, y + titleHeight + 3, w, H(card.subtitle, body, w)), card.subtitle, body);
            // Header takes the full width and subtracts the 102 px itself, matching the height
            // worked out in Height.
            y += card.Header(r.width) + 10f;
            var description = card.armor ?? card.crafting;
            if (!string.IsNullOrEmpty(description))
                y = Row(r, y, card.armor == null ? card.caption : "Armor bonus", description);
            if (card.weapon != null) y = Row(r, y, "Knife ability", card.weapon);
            if (card.guard != null) y = Row(r, y, "Off-hand Guard", card.guard);
            Rule(r, y);
            // The footer shows "Socketed" or the bag count with group separators, e.g. 1234 →
            // "1,234" in cultures that use commas.
            GUI.Label(new Rect(x, y + 6, r.width - 32, 22), socketed ? "Socketed" : "In bag: " + item.Count.ToString("N0"), gold);
        }
    }
}
