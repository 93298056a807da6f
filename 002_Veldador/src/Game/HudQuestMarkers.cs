/*
 * Builds and draws the HUD's quest and resource overlays from one per-frame model.
 * HudSnapshot.Refresh copies a workshop session into plain fields: level and XP against the
 * catalog's level table, health, quest chains, and tracking and food-slot choices saved in
 * PlayerPrefs. HudQuestMarkers puts the chains' objectives on the mini-map, HudQuestTracker lays
 * out the highlighted chain's first step in a side panel, and HudResources places four counters
 * around the map. The drawers only read the snapshot, so Refresh or a tracking change must run
 * before them for new data to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Mini-map pins for quest objectives. Workbench stations anchor on their
    // registered position; NPC targets anchor on their live roster position,
    // else on the target's stored map coordinates.
    public static class HudQuestMarkers
    {
        public static void Draw(Rect map, Camera camera, HudSnapshot model,
            TownNpcs villagers, bool rectangular = false, GatherMarkerRegionFilter regions = null)
        {
            // Pins and their hover tooltip are drawn only in the Repaint event, so layout and
            // input passes do no work here.
            if (Event.current.type != EventType.Repaint) return;
            // Pin identities already drawn this frame; the first chain in priority order to claim
            // a spot keeps it, and later ones are skipped.
            HashSet<string> seen = new HashSet<string>();
            // Uses the live session's quest ledger when a game is running, otherwise a ledger
            // wrapped around the snapshot's chains, for the cached NPC markers below.
            JObject ledgerSource = GameFlow.Current?.session.Quests ?? new JObject { ["chains"] = model.Chains };
            // Search areas render first, so quest pins always draw on top of them.
            string trackedId = (string)model.TrackedChain?["id"];
            foreach (JObject chain in model.Chains)
            foreach (JObject step in (chain["steps"] as JArray) ?? new JArray())
            {
                NpcQuestEntries.Entry entry = new NpcQuestEntries.Entry { Chain = chain, Step = step };
                // A step without a world marker gets no search area, and offers are skipped
                // because they have no area to search.
                if (QuestMarkerStyle.World(entry, trackedId) == null) continue;
                bool highlighted = (string)chain["id"] == trackedId;
                if (entry.Offer) continue;
                QuestSearchAreas.Draw(map, camera, chain, step, highlighted, rectangular, regions);
            }
            string tooltip = null;
            Rect tooltipAt = default;
            // Ordered by quest priority, the tracked quest first among equals,
            // so it claims a pin shared with another quest.
            foreach (JObject chain in model.Chains.OfType<JObject>().OrderBy(QuestPriority.Rank)
                .ThenByDescending(c => (string)c["id"] == trackedId))
            foreach (JObject step in ((chain["steps"] as JArray) ?? new JArray()).OfType<JObject>().ToList())
            {
                NpcQuestEntries.Entry entry = new NpcQuestEntries.Entry { Chain = chain, Step = step };
                // A step tied to a workbench station takes the station's marker; any other step
                // takes the world marker, and a step with neither draws nothing.
                string stationId = WorkbenchQuestMarkers.Station(entry);
                bool station = !string.IsNullOrEmpty(stationId);
                QuestMarkerStyle.Marker marker = station
                    ? WorkbenchQuestMarkers.Marker(entry, trackedId)
                    : QuestMarkerStyle.World(entry, trackedId);
                if (marker == null) continue;
                // Stations anchor on their registered position. An NPC target
                // anchors on its live roster position, else on the target's
                // stored map coordinates.
                JObject target = NamedHuntObjective.Target(chain, step, GameFlow.Current)
                    ?? (step["target"] as JObject);
                // Non-station pins need a target whose scene is outside; a missing scene counts as
                // outside, so targets in interiors get no mini-map pin.
                if (!station && target == null) continue;
                if (!station && ((string)target["scene"] ?? "outside") != "outside") continue;
                string id = (string)target?["id"];
                Vector3 position = Vector3.zero;
                // TryPosition is only asked for NPC targets; when it fails, position stays zero
                // and the stored coordinates below are used instead.
                bool live = !station && villagers != null && villagers.TryPosition(id, out position);
                if (station)
                {
                    if (!WorkbenchQuestMarkers.Position(stationId, out position)) continue;
                }
                else if (!live)
                {
                    if (target["x"] == null || target["y"] == null) continue;
                    // Stored coordinates are divided by 31 and x is negated; for example x = 62, y
                    // = 31 gives world (-2, 0, 1).
                    position = new Vector3(-(float)target["x"] / 31f, 0f, (float)target["y"] / 31f);
                }
                if (regions != null && !regions.IncludesQuest(position)) continue;
                // An NPC found live takes its marker from the quest ledger cache instead of the
                // step's own marker, and is dropped if the cache has none.
                if (live) marker = QuestMarkerStyle.CachedNpc(ledgerSource, id, trackedId);
                if (marker == null) continue;
                Vector3 screen = camera.WorldToViewportPoint(position);
                // Offset from the viewport centre, with y flipped because viewport y grows upward
                // while GUI y grows downward.
                Vector2 offset = new Vector2(screen.x - 0.5f, 0.5f - screen.y);
                bool highlighted = (string)chain["id"] == trackedId;
                float diameter = rectangular ? 24 : 20;
                Vector2 at;
                if (rectangular)
                {
                    // Rectangular maps drop pins that fall outside, inset by the pin radius plus
                    // the 3-pixel highlight ring.
                    if (!TownMapViewport.TryPoint(map, screen, diameter / 2f + 3f, out at))
                        continue;
                }
                else
                {
                    // Round maps keep every pin and pull far ones to the rim: an offset of (0.6,
                    // 0) becomes (0.44, 0), which on a 200-wide map lands 88 pixels right of
                    // centre.
                    offset = Vector2.ClampMagnitude(offset, 0.44f);
                    at = map.center + Vector2.Scale(offset, map.size);
                }
                // Live NPCs are identified by id; other pins by their world x and z written with
                // the round-trip format, so two quests on exactly the same spot share one pin.
                string identity = live ? id
                    : position.x.ToString("R") + ":" + position.z.ToString("R");
                if (!seen.Add(identity)) continue;
                Rect rect = new Rect(at - Vector2.one * (diameter / 2f), Vector2.one * diameter);
                // Dark filled disc: the border radius of half the diameter rounds the square into
                // a circle.
                GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    new Color(0.04f, 0.08f, 0.1f, 0.96f), 0, diameter / 2f);
                if (highlighted)
                {
                    // The tracked chain gets a 1-pixel ring in the marker colour, 3 pixels outside
                    // the disc.
                    var outer = new Rect(rect.x - 3, rect.y - 3, diameter + 6, diameter + 6);
                    GUI.DrawTexture(outer, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                        true, 0, marker.Color, 1, diameter / 2f + 3f);
                }
                GUIStyle style = new GUIStyle(HudArt.Label(rectangular ? 22 : 19,
                    false, true, TextAnchor.MiddleCenter));
                QuestMarkerGlyph.Draw(rect, marker.Symbol, marker.Color, style);
                Rect tag = QuestMarkerGlyph.DrawSecondary(rect, marker);
                // Hovering the disc or its secondary tag picks this tooltip; with overlapping pins
                // the last one drawn wins.
                if (rect.Contains(Event.current.mousePosition)
                    || tag.Contains(Event.current.mousePosition))
                {
                    tooltip = marker.Tooltip;
                    tooltipAt = rect;
                }
            }
            // The tooltip is drawn after every pin so it sits on top of all of them.
            if (tooltip != null) QuestMarkerStyle.Tooltip(tooltipAt, tooltip);
        }
    }

    // HUD panel for tracked quests: the tracked step's title and instruction,
    // item progress, a material checklist and collapsible step notes.
    public sealed class HudQuestTracker
    {
        /// <summary>
        /// Screen rectangle of the panel from the last Draw; all inner rects are laid out relative
        /// to it.
        /// </summary>
        public UnityEngine.Rect Bounds { get; private set; }
        /// <summary>
        /// expanded shows the step notes below the divider; collapsed shrinks the panel to its
        /// header line.
        /// </summary>
        bool expanded, collapsed;
        UnityEngine.Vector2 scroll, materialScroll;
        /// <summary>
        /// The step the panel last laid out, compared by reference so item progress and scroll
        /// positions reset only when the tracked step object changes.
        /// </summary>
        JToken adoptedStep;
        QuestItemProgressRow.Progress collection;
        UnityEngine.GUIStyle titleStyle, stepStyle, bodyStyle, labelStyle;
        /// <summary>
        /// An instruction line with its rect relative to the panel; Bounds is only known after
        /// layout, so it is offset when drawn.
        /// </summary>
        struct Detail { public string value; public UnityEngine.Rect rect; }
        readonly System.Collections.Generic.List<Detail> details = new System.Collections.Generic.List<Detail>();

        internal void ExpandForController() => collapsed = false;

        public void Draw(float screenWidth, HudSnapshot model)
        {
            // Styles are built once, on the first Draw, and reused after that.
            if (titleStyle == null)
            {
                titleStyle = Style(12, Veldador.UI.DialogTheme.Gold, true);
                stepStyle = Style(12, Veldador.UI.DialogTheme.Text, true);
                bodyStyle = Style(11, Veldador.UI.DialogTheme.Muted, false);
                bodyStyle.richText = true;
                labelStyle = Style(11, Veldador.UI.DialogTheme.Text, true);
                labelStyle.wordWrap = false;
            }
            float innerWidth = 242f;
            // A new step re-reads item progress and scrolls both lists back to the top.
            if (!ReferenceEquals(adoptedStep, model.TrackedStep))
            {
                adoptedStep = model.TrackedStep;
                collection = QuestItemProgressRow.Read(model.TrackedChain, adoptedStep);
                scroll = Vector2.zero;
                materialScroll = Vector2.zero;
            }
            // Header text shows tracked quests out of 5, for example "Tracked quests (2/5)".
            string header = $"Tracked quests ({model.Tracking.Ids.Count}/5)";
            string title = (string)model.TrackedStep?["title"] ?? "Open the story journal";
            float contentWidth = innerWidth - 26;
            float headerHeight = Mathf.Max(20f, titleStyle.CalcHeight(new GUIContent(header), contentWidth));
            // Collapsed: only the frame, header and toggle are drawn, in a panel of 46 plus the
            // header height, and the rest of the layout is skipped.
            if (collapsed)
            {
                Bounds = new Rect(screenWidth - 318f, 274f, 310f, 46f + headerHeight);
                Veldador.UI.OrnamentalDialogFrame.Draw(Bounds, true);
                GUI.Label(new Rect(Bounds.x + 34f, Bounds.y + 23f, contentWidth,
                    headerHeight), header, titleStyle);
                DrawMainToggle(34f, 23f);
                return;
            }
            // Layout runs top down in panel-relative y: controls, step title, instruction, item
            // progress (84 high), material list, divider, notes.
            float rowY = 23f + headerHeight + 4f;
            float x = 34f, rowWidth = innerWidth;
            float controlsBottom = rowY + QuestTrackingControls.Height(model) + 8f;
            float titleHeight = stepStyle.CalcHeight(new GUIContent(title), rowWidth);
            float y = controlsBottom + titleHeight;
            details.Clear();
            if (model.TrackedStep is JObject trackedStep)
            {
                string targetName = (model.TrackedChain as JObject) is JObject trackedChain
                    ? (string)NamedHuntObjective.Target(trackedChain, trackedStep, GameFlow.Current)?["label"] : null;
                y += 9f;
                // The instruction names the hunt target by its label when a named target resolves;
                // otherwise targetName stays null.
                string detail = QuestInstructionSentence.Read(trackedStep, model, targetName);
                float h = bodyStyle.CalcHeight(new GUIContent(detail), rowWidth);
                details.Add(new Detail { value = detail, rect = new Rect(x, y, rowWidth, h) });
                y += h;
            }
            bool collects = model.TrackedStep != null;
            float collectionTop = y + 10f;
            // Item progress takes room only when the step has it; otherwise y moves straight on to
            // the materials.
            if (collection != null) y = collectionTop + 84f;
            float materialsTop = y + 8f;
            QuestMaterialProgress materials = model.MaterialProgress;
            float materialHeight = materials?.Height(innerWidth - 16, bodyStyle) ?? 0f;
            // The material list shows at most 120 pixels and scrolls when taller.
            float materialViewport = Mathf.Min(120f, materialHeight);
            y = materialsTop + materialViewport;
            float dividerTop = y + 8f;
            // Without a tracked step there is no divider or notes toggle, so notes start right
            // after the materials.
            float notesTop = collects ? dividerTop + 24f : y;
            // The notes are cut to about three body lines, plus 2 pixels of slack, before being
            // measured.
            string fullBody = Shorten((string)model.TrackedStep?["text"] ?? "",
                innerWidth - 16f, bodyStyle.lineHeight * 3f + 2f);
            float previewHeight = string.IsNullOrEmpty(fullBody) ? 0f :
                bodyStyle.CalcHeight(new GUIContent(fullBody), innerWidth - 16f);
            float bodyHeight = previewHeight;
            // Room left on screen in GUI units: screen height divided by the GUI matrix's vertical
            // scale, less the panel top of 274 and a 96-pixel margin.
            float max = Screen.height / Mathf.Max(0.01f, GUI.matrix.lossyScale.y)
                - (274f + 96f);
            // Notes only take space when expanded and a step exists; their view is at least 64
            // high and otherwise capped to the room below notesTop.
            float area = expanded && collects
                ? Mathf.Min(bodyHeight, Mathf.Max(64f, max - notesTop - 23f)) : 0;
            Bounds = new Rect(screenWidth - 318f, 274f, 310f, notesTop + area + 23f);
            Veldador.UI.OrnamentalDialogFrame.Draw(Bounds, true);
            GUI.Label(new Rect(Bounds.x + 34f, Bounds.y + 23f, contentWidth,
                headerHeight), header, titleStyle);
            DrawMainToggle(34f, 23f);
            QuestTrackingControls.Draw(new Rect(Bounds.x + x, Bounds.y + rowY, rowWidth,
                QuestTrackingControls.Height(model)), model);
            GUI.Label(new Rect(Bounds.x + x, Bounds.y + controlsBottom, rowWidth, titleHeight), title, stepStyle);
            foreach (Detail part in details) { Rect target = part.rect; target.position += Bounds.position; GUI.Label(target, part.value, bodyStyle); }
            if (collection != null) QuestItemProgressRow.Draw(new Rect(Bounds.x + x, Bounds.y + collectionTop,
                rowWidth, 84f), collection);
            if (materialHeight > 0f)
            {
                var materialView = new Rect(Bounds.x + x, Bounds.y + materialsTop, innerWidth, materialViewport);
                materialScroll = GUI.BeginScrollView(materialView, materialScroll,
                    new Rect(0f, 0f, innerWidth - 16f, materialHeight));
                materials.Draw(new Rect(0f, 0f, innerWidth - 16f, materialHeight), bodyStyle);
                GUI.EndScrollView();
            }
            if (collects)
            {
                var previous = GUI.color;
                GUI.color = Veldador.UI.DialogTheme.Border;
                GUI.DrawTexture(new Rect(Bounds.x + x, Bounds.y + dividerTop + 9f, contentWidth, 1f), Texture2D.whiteTexture);
                GUI.color = previous;
                GUI.Label(new Rect(Bounds.xMax - 34f - 18f, Bounds.y + dividerTop, 20f, 20f), expanded ? "▲" : "▼", labelStyle);
                // Invisible, full-width button over the divider row, used as a click target that
                // carries the show or hide tooltip.
                if (GUI.Button(new Rect(Bounds.x + x, Bounds.y + dividerTop, rowWidth, 22f),
                    new GUIContent("", expanded ? "Hide instructions" : "Show instructions"), GUIStyle.none))
                    expanded = !expanded;
            }
            // Collapsed or empty notes end the draw here, so no scroll view is opened.
            if (area <= 0) return;
            var view = new Rect(Bounds.x + x, Bounds.y + notesTop, rowWidth, area);
            scroll = GUI.BeginScrollView(view, scroll, new Rect(0f, 0f, innerWidth - 16f, bodyHeight));
            if (bodyHeight > 0f) GUI.Label(new Rect(0f, 0f, innerWidth - 16f, bodyHeight), fullBody, bodyStyle);
            GUI.EndScrollView();
        }

        void DrawMainToggle(float paddingX, float paddingY)
        {
            // A 24-pixel square in the top right corner holds both the arrow label and the
            // invisible toggle button drawn over it.
            var rect = new Rect(Bounds.xMax - paddingX - 20f, Bounds.y + paddingY - 2f, 24f, 24f);
            GUI.Label(rect, collapsed ? "▼" : "▲", labelStyle);
            if (GUI.Button(rect, new GUIContent("", collapsed
                    ? "Expand tracked quest" : "Collapse tracked quest"), GUIStyle.none))
                collapsed = !collapsed;
        }

        /// <summary>
        /// Returns text unchanged when it fits in height at the given width, otherwise the longest
        /// prefix that fits with an ellipsis appended.
        /// </summary>
        string Shorten(string text, float width, float height)
        {
            // A height below one line fits nothing, so the result is empty rather than a bare
            // ellipsis.
            if (string.IsNullOrWhiteSpace(text) || height < bodyStyle.lineHeight) return "";
            if (bodyStyle.CalcHeight(new GUIContent(text), width) <= height) return text;
            // Binary search on prefix length: low always fits; mid rounds up so low = mid always
            // moves and the loop ends.
            int low = 0, high = text.Length;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                if (bodyStyle.CalcHeight(new GUIContent(text.Substring(0, mid) + "…"), width) <= height) low = mid;
                else high = mid - 1;
            }
            // If even one character does not fit, low stays 0 and the result is just the ellipsis.
            return text.Substring(0, low).TrimEnd() + "…";
        }

        static UnityEngine.GUIStyle Style(int size, UnityEngine.Color color, bool bold)
        {
            // Each style is a fresh copy of the dialog body style, so setting fields later on one,
            // such as richText on the body, leaves the others alone.
            return new UnityEngine.GUIStyle(Veldador.UI.DialogTheme.Body)
            {
                fontSize = size, wordWrap = true, richText = false,
                fontStyle = bold ? UnityEngine.FontStyle.Bold : UnityEngine.FontStyle.Normal,
                padding = new UnityEngine.RectOffset(), margin = new UnityEngine.RectOffset(),
                alignment = UnityEngine.TextAnchor.UpperLeft,
                normal = { textColor = color }
            };
        }
    }

    // Resource counters placed around the mini-map, with a full-count label on hover.
    public static class HudResources
    {
        /// <summary>
        /// Ids, Names and Anchors are parallel arrays: index i gives a resource's id, display name
        /// and position as a fraction of the map rect.
        /// </summary>
        static readonly string[] Ids = { "wood", "scrap", "fiber", "coin" };
        static readonly string[] Names = { "Wood", "Scrap", "Fiber", "Coins" };
        static readonly Vector2[] Anchors = {
            new Vector2(.72f, .065f), new Vector2(.84f, .16f), new Vector2(.93f, .30f),
            new Vector2(.97f, .46f) };
        public static string Compact(long value)
        {
            // Negative counts show as 0; below 10000 the full number is printed.
            value = Math.Max(0, value);
            if (value < 10000) return value.ToString(CultureInfo.InvariantCulture);
            double divisor = value >= 1000000000L ? 1000000000d
                : value >= 1000000L ? 1000000d : 1000d;
            string suffix = value >= 1000000000L ? "B"
                : value >= 1000000L ? "M" : "K";
            // Rounds down to one decimal: 12345 gives 12.3K, and 1999999 gives 1.9M rather than
            // 2M.
            double shortened = Math.Floor(value / divisor * 10d) / 10d;
            return shortened.ToString("0.#", CultureInfo.InvariantCulture) + suffix;
        }
        public static void Draw(UnityEngine.Rect map, HudSnapshot model)
        {
            for (int index = 0; index < Ids.Length; index++)
            {
                // Index 3, coin, is read from the state's coins field; the other three come from
                // inventory counts.
                long value = index == 3 ? (long?)model.State?["coins"] ?? 0L : model.Count(Ids[index]);
                Vector2 center = map.position + Vector2.Scale(map.size, Anchors[index]);
                var circle = new UnityEngine.Rect(center.x - 16f, center.y - 16f, 32f, 32f);
                var stat = new UnityEngine.Rect(center.x + 9f, center.y - 11f, 49f, 22f);
                UnityEngine.GUI.Box(stat, UnityEngine.GUIContent.none, Veldador.UI.DialogTheme.SelectedTile);
                HudArt.Text(new UnityEngine.Rect(stat.x + 8f, stat.y, stat.width - 10f, stat.height),
                        Compact(value), 11, false, true);
                HudPaint.Circle(circle);
                HudArt.Icon(new Rect(circle.x + 3, circle.y + 3, 26, 26), Ids[index]);
                // The hover area stretches from the icon circle across the count box, and the full
                // count shows in a box under the map.
                var hover = new UnityEngine.Rect(circle.x, circle.y, stat.xMax - circle.x, circle.height);
                if (hover.Contains(UnityEngine.Event.current.mousePosition))
                {
                    var label = new UnityEngine.Rect(map.x - 25, map.yMax + 5, 210, 30);
                    UnityEngine.GUI.Box(label, UnityEngine.GUIContent.none, Veldador.UI.DialogTheme.Card);
                    HudArt.Text(label, Names[index] + " · " + value.ToString("N0", CultureInfo.InvariantCulture), 13, false, false);
                }
            }
        }
    }

    /// <summary>
    /// Per-frame HUD model filled from a workshop session; the drawing classes read its fields and
    /// call its helpers.
    /// </summary>
    public sealed class HudSnapshot
    {
        public string Name = "Local practice";
        public readonly FoodSlotSelection FoodSlots = new FoodSlotSelection();
        public JArray Chains = new JArray();
        public int Level = 1;
        public double Xp, XpCost = 100, Health, MaximumHealth = 50;
        public bool AtLevelCap { get; private set; }
        public string XpLabel { get; private set; } = "0 / 100";
        public JObject State, Summary;
        public JToken TrackedChain, TrackedStep;
        public QuestMaterialProgress MaterialProgress { get; private set; }
        public readonly JObject Catalog;
        public readonly QuestTrackingSelection Tracking = new QuestTrackingSelection();
        string trackingKey, savedTracking, foodSlotsKey;
        JToken provisionRecipes;
        internal WornApparelPortraits WornPortraits;

        /// <summary>
        /// The catalog is a bundled JSON resource parsed once; Refresh later replaces its foods
        /// list with the session's recipes.
        /// </summary>
        public HudSnapshot() => Catalog = JObject.Parse(UnityEngine.Resources.Load<UnityEngine.TextAsset>("Hud/catalog").text);

        public void Refresh(Veldador.Workshop.WorkshopSession session)
        {
            State = session.State;
            var recipes = session.Provisioning?["food"]?["recipes"];
            // Recipes are compared by reference, so the catalog is copied only when the session
            // hands over a new token. Clearing foodSlotsKey makes the saved food slots restore
            // against the new foods, as long as a key can be formed.
            if (recipes != null && !ReferenceEquals(recipes, provisionRecipes))
            {
                provisionRecipes = recipes;
                Catalog["foods"] = recipes.DeepClone();
                foodSlotsKey = null;
            }
            Name = (string)State?["characterName"] ?? "Local practice";
            Summary = session.KeeperSummary;
            // XP is clamped to 0 through 1e12. Level indexes the levels array from 1, so
            // levels[Level - 1] holds the current level's start, cost and health.
            double xp = Math.Max(0, Math.Min(1e12, (double?)State?["xp"] ?? 0)); var levels = (JArray)Catalog["levels"];
            Level = KeeperProgress.Level(xp, levels); JToken current = levels[Level - 1];
            XpCost = (double)current["cost"];
            // Progress within the level, capped at the level cost.
            Xp = Math.Min(XpCost, xp - (double)current["start"]);
            AtLevelCap = Level == levels.Count;
            // Below the cap the label shows total XP over the next level's start; at the cap there
            // is no next level, so only total XP is shown.
            XpLabel = AtLevelCap ? $"{xp:N0} XP" : string.Format("{0:N0} / {1:N0}", xp, (double)levels[Level]["start"]);
            MaximumHealth = (double)current["health"] + Bonus("vitality");
            // Missing health counts as full, and stored health is clamped to 0 through the
            // maximum.
            Health = Math.Min(MaximumHealth, Math.Max(0, (double?)State?["health"]?["current"] ?? MaximumHealth));
            Chains = session.Quests["chains"] as JArray ?? new JArray();
            // Tracking is saved per account, town and slot, and the key is null until all three
            // are known, so nothing is saved or restored before that.
            string nextTrackingKey = session.Account?["id"] != null && session.SelectedSlot != null && session.SelectedTownId != null
                ? "veldador.quest-tracking." + session.Account["id"] + "." + session.SelectedTownId + "." + session.SelectedSlot
                : null;
            string nextFoodSlotsKey = nextTrackingKey?.Replace("quest-tracking", "food-slots");
            // Food slots are saved per account, town and slot.
            if (foodSlotsKey != nextFoodSlotsKey)
            {
                foodSlotsKey = nextFoodSlotsKey;
                FoodSlots.Restore(foodSlotsKey == null ? null : UnityEngine.PlayerPrefs.GetString(foodSlotsKey, ""), Catalog["foods"]);
            }
            // A changed key restores the tracked list saved under it; a null key restores from
            // null.
            if (trackingKey != nextTrackingKey)
            {
                trackingKey = nextTrackingKey;
                savedTracking = nextTrackingKey == null ? null : UnityEngine.PlayerPrefs.GetString(nextTrackingKey, "");
                Tracking.Restore(savedTracking);
            }
            // Reconcile runs only once the session is ready, ordering auto-tracked candidates by
            // state, level and wildlife.
            if (session.Ready)
                Tracking.Reconcile(Chains, candidates => QuestAutoTrackingOrder.Order(
                    candidates, State, Level, session.Wildlife));
            RefreshTracking();
        }
        /// <summary>
        /// Only an active chain in the current list can be tracked; on success the highlighted
        /// chain is refreshed and saved.
        /// </summary>
        public bool TrackQuest(string id)
        {
            if (!Chains.Any(c => (string)c["id"] == id && QuestTrackingSelection.Active(c)) ||
                !Tracking.Track(id)) return false;
            RefreshTracking();
            return true;
        }
        public void RefreshCombatVitals(JObject latest)
        {
            // Updates only when the payload has a non-null current health; the maximum changes
            // only to a positive value.
            if (latest == null) return;
            var currentToken = (latest["health"] as JObject)?["current"] as JValue;
            if (currentToken == null || currentToken.Type == JTokenType.Null) return;
            double ceiling = (double?)(latest["unityCombat"] as JObject)?["maximumHealth"] ?? MaximumHealth;
            if (ceiling > 0) MaximumHealth = ceiling;
            Health = Math.Min(MaximumHealth, Math.Max(0, (double)currentToken));
        }
        public void UntrackQuest(string id) { Tracking.Remove(id); RefreshTracking(); }
        void RefreshTracking()
        {
            // The highlighted id picks the chain, which must still be active; its first step is
            // the one the panel and material progress follow.
            TrackedChain = Chains.FirstOrDefault(c => (string)c["id"] == Tracking.Highlighted && QuestTrackingSelection.Active(c));
            TrackedStep = TrackedChain?["steps"]?.First;
            MaterialProgress = QuestMaterialProgress.Read(this);
            string value = Tracking.Serialize();
            // PlayerPrefs is written and saved only when the serialized selection differs from the
            // last value saved, so unchanged tracking costs no disk write.
            if (trackingKey != null && value != savedTracking)
            {
                UnityEngine.PlayerPrefs.SetString(trackingKey, value);
                UnityEngine.PlayerPrefs.Save();
                savedTracking = value;
            }
        }
        /// <summary>
        /// Sums an effect's bonus over every loadout slot's equipped armor; Refresh adds vitality
        /// to maximum health this way.
        /// </summary>
        public double Bonus(string effect) => SocketLoadout.Slots.Sum(slot =>
            ArmorPresentation.Bonus(ArmorPresentation.Equipped(State, slot), Catalog, effect));
        /// <summary>
        /// Falls back to the id when the catalog has no such material or it has no name.
        /// </summary>
        public string MaterialName(string id) => (string)Catalog["materials"].FirstOrDefault(m => (string)m["id"] == id)?["name"] ?? id;
        public int Count(string id) => VegetableCooking.Count(State, id);
        /// <summary>
        /// Plain inventory counts unless the material is marked gathered and the step keeps a quest
        /// inventory. Then collect, deliver and build steps add both: 3 in the quest inventory plus
        /// 5 held gives 8; other step types give 3.
        /// </summary>
        public int QuestCount(JToken step, string id)
        {
            bool measurable = (bool?)Catalog["materials"].FirstOrDefault(material =>
                (string)material["id"] == id)?["gathered"] == true;
            if (step["questInventory"] == null || !measurable)
                return Count(id);
            string type = (string)step["type"];
            bool adds = type == "collect" || type == "deliver" || type == "build";
            return ((int?)step["questInventory"]?[id] ?? 0) + (adds ? Count(id) : 0);
        }
        public int Food(string id) => (int?)State?["cooking"]?["foods"]?[id] ?? 0;
        public bool EquipFood(JToken recipe)
        {
            // Equipping needs a known save key and the amount of that food held; a success is
            // written to PlayerPrefs at once.
            if (foodSlotsKey == null || !FoodSlots.Equip(recipe, Food((string)recipe?["id"])))
                return false;
            UnityEngine.PlayerPrefs.SetString(foodSlotsKey, FoodSlots.Serialize());
            UnityEngine.PlayerPrefs.Save();
            return true;
        }
    }
}
