/*
 * Controls which quest objects appear in the scene and draws the HUD panels that describe quest
 * objectives. QuestObjectVisibility keeps one static registry of QuestInteractionObject instances.
 * On each Apply it collects the object ids targeted by unfinished steps of live chains in the
 * current scene, then tells every registered object whether it should show.
 * QuestObjectPresentation switches the renderers, colliders and lights of one hierarchy.
 * QuestObjectiveItems builds cached item cards from a step, and QuestOfferPresentation draws them
 * for each offer objective. QuestPanelFrame and QuestPanelStyle supply the popup frame and the
 * lazily built IMGUI styles these drawers share.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Shows or hides all renderers, colliders, and lights in a quest-object hierarchy
    // while preserving each component's own configured state for its return.
    internal sealed class QuestObjectPresentation
    {
        private readonly Renderer[] renderers;
        /// <summary>
        /// Each renderer's forceRenderingOff value at construction, matched to renderers by index.
        /// </summary>
        private readonly bool[] hidden;
        private readonly Collider[] colliders;
        /// <summary>
        /// Each collider's enabled value at construction, matched to colliders by index.
        /// </summary>
        private readonly bool[] collision;
        private readonly Light[] lights;
        private readonly bool[] lighting;
        /// <summary>
        /// Null until the first Show, so the first call always applies its value, even false.
        /// </summary>
        private bool? visible;

        /// <summary>
        /// Passing true also captures components on inactive children. States are read only here,
        /// so Show overwrites any later change other code makes to these components.
        /// </summary>
        internal QuestObjectPresentation(GameObject root)
        {
            renderers = root.GetComponentsInChildren<Renderer>(true);
            hidden = renderers.Select(r => r.forceRenderingOff).ToArray();
            colliders = root.GetComponentsInChildren<Collider>(true);
            collision = colliders.Select(c => c.enabled).ToArray();
            lights = root.GetComponentsInChildren<Light>(true);
            lighting = lights.Select(l => l.enabled).ToArray();
        }

        /// <summary>
        /// Showing restores each captured state and hiding forces everything off. For example, a
        /// collider disabled at capture gets true &amp;&amp; false, which is false, so it stays off
        /// after Show(true). The Unity bool checks skip components destroyed since capture.
        /// Repeating the current value returns early.
        /// </summary>
        internal void Show(bool value)
        {
            if (visible == value) return;
            visible = value;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i]) renderers[i].forceRenderingOff = !value || hidden[i];
            for (int i = 0; i < colliders.Length; i++)
                if (colliders[i]) colliders[i].enabled = value && collision[i];
            for (int i = 0; i < lights.Length; i++)
                if (lights[i]) lights[i].enabled = value && lighting[i];
        }
    }

    /// <summary>
    /// Static registry shared by all instances. Each instance remembers the inputs of its last
    /// Apply so it can skip repeat work.
    /// </summary>
    internal sealed class QuestObjectVisibility
    {
        private static readonly HashSet<QuestInteractionObject> objects = new HashSet<QuestInteractionObject>();
        /// <summary>
        /// Goes up on every Register or Unregister, so Apply can tell that the set of objects
        /// changed.
        /// </summary>
        private static int version;
        private JObject previous;
        private string identity, scene;
        /// <summary>
        /// Starts at -1 and version starts at 0, so the first Apply never hits the early return.
        /// </summary>
        private int applied = -1;

        internal static void Register(QuestInteractionObject item) { objects.Add(item); ++version; }
        internal static void Unregister(QuestInteractionObject item) { objects.Remove(item); ++version; }

        /// <summary>
        /// Returns true if any live registered object with this id is limited to active quest steps
        /// and is currently not quest-visible. With duplicate ids, one such object is enough.
        /// </summary>
        internal static bool Hidden(string id)
        {
            foreach (var item in objects)
                if (item && item.Id == id && item.showOnlyDuringActiveQuestStep && !item.QuestVisible) return true;
            return false;
        }

        /// <summary>
        /// Skips chains that have no progress object or are marked complete or abandoned. For the
        /// others, it keeps every step that is not listed in progress.done and whose target scene
        /// equals the scene argument. It takes target.questObjectId, or target.id when that is
        /// absent, and ignores empty ids. A null catalog gives an empty set.
        /// </summary>
        internal static HashSet<string> ActiveIds(JObject catalog, string scene)
        {
            var ids = new HashSet<string>();
            foreach (JObject chain in (catalog?["chains"] as JArray) ?? new JArray())
            {
                if (!(chain["progress"] is JObject progress) || (bool?)progress["complete"] == true ||
                    (bool?)progress["abandoned"] == true) continue;
                var done = new HashSet<string>();
                foreach (JToken item in (progress["done"] as JArray) ?? new JArray()) done.Add((string)item);
                foreach (JObject step in (chain["steps"] as JArray) ?? new JArray())
                {
                    if (done.Contains((string)step["id"])) continue;
                    // A step with no target reads a null scene, so it matches only when the scene
                    // argument is null too.
                    if ((string)step["target"]?["scene"] != scene) continue;
                    JToken target = step["target"]?["questObjectId"] ?? step["target"]?["id"];
                    string id = (string)target;
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// The catalog is compared by reference, so a new JObject instance, a different keeper or
        /// scene, or a registry change triggers a recompute. The keeper string plays no part beyond
        /// this check. Objects without showOnlyDuringActiveQuestStep are always set visible.
        /// </summary>
        internal void Apply(JObject catalog, string keeper, string currentScene)
        {
            if (previous == catalog && identity == keeper && scene == currentScene && applied == version) return;
            previous = catalog; identity = keeper; scene = currentScene; applied = version;
            HashSet<string> active = ActiveIds(catalog, currentScene);
            foreach (QuestInteractionObject item in objects)
                if (item) item.SetQuestVisible(!item.showOnlyDuringActiveQuestStep || active.Contains(item.Id));
        }
    }

    // Item cards for the selected objective.
    internal static class QuestObjectiveItems
    {
        /// <summary>
        /// One card row. Count holds the finished display text, not a number.
        /// </summary>
        internal sealed class Item
        {
            public string Id, Name, Count;
            public bool Complete;
        }

        /// <summary>
        /// Memo for one snapshot. Steps maps each step token to its rows and is valid only while
        /// State and Chain still match the snapshot.
        /// </summary>
        private sealed class Cache
        {
            public JObject State, Chain;
            public readonly Dictionary<JToken, List<Item>> Steps = new Dictionary<JToken, List<Item>>();
        }

        /// <summary>
        /// Ties each cache to the life of its HudSnapshot without keeping the snapshot alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HudSnapshot, Cache> CacheByModel =
            new System.Runtime.CompilerServices.ConditionalWeakTable<HudSnapshot, Cache>();

        /// <summary>
        /// Returns rows cached for this snapshot and step unless the snapshot's State or the chain
        /// instance has changed. Callers receive the cached list itself. Rows come from three
        /// sources in order: the step's needs, then a progress row only when needs gave nothing,
        /// then the chain's carried items whose names are not yet listed. For example, needs
        /// {"wood":5} with 3 counted gives "3 / 5 collected" and is not complete.
        /// </summary>
        internal static List<Item> Read(HudSnapshot model, JObject chain, JObject step)
        {
            if (step == null) return new List<Item>();
            Cache cache = CacheByModel.GetValue(model, _ => new Cache());
            if (!ReferenceEquals(cache.State, model.State) || !ReferenceEquals(cache.Chain, chain))
            { cache.State = model.State; cache.Chain = chain; cache.Steps.Clear(); }
            if (cache.Steps.TryGetValue(step, out List<Item> cached)) return cached;
            // Caps memory by dropping all 64 cached steps at once rather than evicting one.
            if (cache.Steps.Count >= 64) cache.Steps.Clear();
            var rows = new List<Item>();

            if (step["needs"] is JObject needs)
            {
                foreach (JProperty requirement in needs.Properties())
                {
                    int required = (int)requirement.Value;
                    // A requirement of zero or less produces no card.
                    if (required <= 0) continue;
                    // Both spellings become a single coin card read from the state's coins value,
                    // which defaults to 0 when missing.
                    bool coins = requirement.Name == "coins" || requirement.Name == "coin";
                    int carried = coins ? ((int?)model.State?["coins"] ?? 0) : model.QuestCount(step, requirement.Name);
                    rows.Add(new Item
                    {
                        Id = coins ? "coin" : requirement.Name,
                        Name = coins ? "Coins" : model.MaterialName(requirement.Name),
                        Count = carried + " / " + required + " collected",
                        Complete = carried >= required
                    });
                }
            }

            QuestItemProgressRow.Progress progress = QuestItemProgressRow.Read(chain, step);
            // The progress row is only a fallback for steps whose needs gave no rows.
            if (progress != null && rows.Count == 0)
                rows.Add(new Item
                {
                    Id = progress.Icon ?? QuestItemArtwork.Icon(progress.Name),
                    Name = progress.Name,
                    Count = progress.CardText,
                    Complete = progress.Required > 0 && progress.Collected >= progress.Required
                });

            // Carried items add cards that the earlier rows lack.
            if (chain?["carriedItems"] is JArray carried2)
                foreach (JObject token in carried2)
                {
                    string name = (string)token["name"] ?? "Quest item";
                    // Matched by display name, so a needs card such as "Coins" already present
                    // suppresses a carried item with the same name.
                    if (rows.Exists(i => i.Name == name)) continue;
                    int count = (int?)token["quantity"] ?? 0;
                    int required = (int?)token["required"] ?? 0;
                    rows.Add(new Item
                    {
                        Id = QuestItemArtwork.Icon(name), Name = name,
                        Count = required > 0 ? count + " / " + required + " collected" : count + " collected",
                        Complete = required > 0 && count >= required
                    });
                }
            cache.Steps[step] = rows;
            return rows;
        }

        /// <summary>
        /// Lays out one card per row at the given width, using the cached rows from Read.
        /// </summary>
        internal static void Draw(HudSnapshot model, JObject chain, JObject step, float width)
        {
            foreach (Item item in Read(model, chain, step))
                QuestItemCard.Layout(width, item.Id, item.Name, item.Count, item.Complete);
        }
    }

    internal static class QuestOfferPresentation
    {
        /// <summary>
        /// Yields the entries of offerObjectives when it is a non-empty array. Otherwise it yields
        /// the opening itself as the single objective. Each enumeration runs the iterator again.
        /// </summary>
        internal static IEnumerable<JObject> Objectives(JObject opening)
        {
            if (opening["offerObjectives"] is JArray objectives && objectives.Count > 0)
                foreach (JObject objective in objectives) yield return objective;
            else yield return opening;
        }

        /// <summary>
        /// Draws the header with status "Available", then the opening text, falling back to the
        /// chain description when the text is blank. For each objective it draws the title, an
        /// instruction sentence using the hunt target's label when one resolves, and its item
        /// cards. Acceptance supplies are drawn once for the chain, while rewards are drawn per
        /// objective in a second pass.
        /// </summary>
        internal static void Draw(JObject chain, JObject opening, HudSnapshot model, GameFlow flow, float width)
        {
            QuestPanelStyle.Header(chain, "Available");
            string body = (string)opening["text"];
            if (string.IsNullOrWhiteSpace(body)) body = (string)chain["description"];
            if (!string.IsNullOrWhiteSpace(body)) GUILayout.Label(body, Veldador.UI.DialogTheme.Body);
            GUILayout.Space(12);

            foreach (JObject objective in Objectives(opening))
            {
                GUILayout.Label((string)objective["title"] ?? "Quest objective", QuestPanelStyle.Objective);
                GUILayout.Label(QuestInstructionSentence.Read(objective, model, (string)NamedHuntObjective.Target(chain, objective, flow)?["label"]), QuestPanelStyle.Sentence);
                GUILayout.Space(14);
                QuestObjectiveItems.Draw(model, chain, objective, width);
            }

            QuestSupplyPresentation.Acceptance(chain, width, EquipmentLabels.Female(model.State));
            foreach (JObject objective in Objectives(opening))
                QuestSupplyPresentation.Rewards(objective, width, EquipmentLabels.Female(model.State));
        }
    }

    internal static class QuestPanelFrame
    {
        /// <summary>
        /// The close button sits at y+10 with the crest and at y+42 without it. The layout area is
        /// inset 22 px on each side, 60 px from the top and 18 px from the bottom. The caller must
        /// close it with GUILayout.EndArea. Returns true only on the frame the button is clicked.
        /// </summary>
        internal static bool Begin(Rect rect, bool close = true, bool showCrest = true)
        {
            Veldador.UI.PopupHeader.Frame(rect, showCrest);
            bool closed = close && GUI.Button(new Rect(rect.xMax - 40, rect.y + (showCrest ? 10 : 42), 26, 30), "×", QuestPanelStyle.Quiet);
            GUILayout.BeginArea(new Rect(rect.x + 22, rect.y + 60, rect.width - 44, rect.height - 78));
            return closed;
        }
    }

    internal static class QuestPanelStyle
    {
        /// <summary>
        /// Built together by Ensure on first access through any property.
        /// </summary>
        private static GUIStyle title, name, count, muted, button, danger, quiet, objective, keep, sentence, compactCount, status, highlighted;
        internal static GUIStyle Sentence { get { Ensure(); return sentence; } }
        internal static GUIStyle CompactCount { get { Ensure(); return compactCount; } }
        internal static GUIStyle Highlighted { get { Ensure(); return highlighted; } }

        private static void Ensure()
        {
            // title doubles as the marker that the whole set already exists.
            if (title != null) return;
            title = new GUIStyle(Veldador.UI.DialogTheme.Heading) { fontSize = 23, wordWrap = false };
            name = new GUIStyle(Veldador.UI.DialogTheme.Heading) { fontSize = 18, wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), margin = new RectOffset() };
            count = new GUIStyle(Veldador.UI.DialogTheme.Heading)
            {
                font = HudArt.Label(21, true).font, fontSize = 17, wordWrap = false,
                alignment = TextAnchor.MiddleLeft, padding = new RectOffset(), margin = new RectOffset()
            };
            count.normal.textColor = Veldador.UI.DialogTheme.Gold;
            compactCount = new GUIStyle(count) { fontSize = 14 };
            sentence = new GUIStyle(Veldador.UI.DialogTheme.Heading)
            {
                font = HudArt.Label(21, true).font, fontSize = 16, fontStyle = FontStyle.Normal, richText = true, wordWrap = true,
                padding = new RectOffset(), margin = new RectOffset()
            };
            status = new GUIStyle(sentence) { fontSize = 14 };
            highlighted = new GUIStyle(sentence) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            highlighted.normal.textColor = Veldador.UI.DialogTheme.Gold;
            muted = new GUIStyle(Veldador.UI.DialogTheme.Body) { fontSize = 13, wordWrap = true, padding = new RectOffset(), margin = new RectOffset() };
            button = new GUIStyle(Veldador.UI.DialogTheme.Tab)
            {
                font = sentence.font, fontSize = 15, fixedHeight = 34,
                padding = new RectOffset(12, 12, 4, 4), stretchWidth = false
            };
            button.normal.background = Veldador.UI.DialogTextures.Rounded(Veldador.UI.DialogTheme.Base, Veldador.UI.DialogTheme.Gold, 6);
            danger = new GUIStyle(button);
            // Assigns one soft red colour to both normal and hover text, and quiet reuses it
            // below.
            danger.normal.textColor = danger.hover.textColor = new Color(0.94f, 0.59f, 0.57f);
            danger.normal.background = Veldador.UI.DialogTextures.Rounded(Veldador.UI.DialogTheme.Raised, danger.normal.textColor, 6);
            keep = new GUIStyle(button);
            keep.normal.background = Veldador.UI.DialogTextures.Rounded(Veldador.UI.DialogTheme.Raised, Veldador.UI.DialogTheme.Gold, 6);
            quiet = new GUIStyle(Veldador.UI.DialogTheme.Heading)
            {
                font = sentence.font, fontSize = 15, fontStyle = FontStyle.Italic, fixedHeight = 34,
                alignment = TextAnchor.MiddleLeft, stretchWidth = false,
                padding = new RectOffset()
            };
            quiet.normal.textColor = quiet.hover.textColor = danger.normal.textColor;
            objective = new GUIStyle(Veldador.UI.DialogTheme.Card)
            {
                font = Veldador.UI.DialogTheme.Heading.font, fontSize = 18, alignment = TextAnchor.MiddleCenter,
                wordWrap = true, padding = new RectOffset(14, 14, 10, 10), margin = new RectOffset(0, 0, 6, 12)
            };
        }
        internal static GUIStyle Title { get { Ensure(); return title; } }
        internal static GUIStyle Name { get { Ensure(); return name; } }
        internal static GUIStyle Count { get { Ensure(); return count; } }
        internal static GUIStyle Muted { get { Ensure(); return muted; } }
        internal static GUIStyle Button { get { Ensure(); return button; } }
        internal static GUIStyle Danger { get { Ensure(); return danger; } }
        internal static GUIStyle Quiet { get { Ensure(); return quiet; } }
        internal static GUIStyle Keep { get { Ensure(); return keep; } }
        internal static GUIStyle Objective { get { Ensure(); return objective; } }

        /// <summary>
        /// Draws a 1 px full-width line with 10 px of space above and below.
        /// </summary>
        internal static void Divider()
        {
            GUILayout.Space(10);
            GUI.DrawTexture(GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true)),
                            Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.84f,0.72f,0.47f,0.55f), 0, 0);
            GUILayout.Space(10);
        }
        /// <summary>
        /// Maps any category other than campaign, repeatable or special to "Regular quest". The
        /// status is escaped before it goes inside the rich-text colour tag.
        /// </summary>
        internal static void Header(JObject chain, string status = "In progress")
        {
            QuestSingleLineTitle.Draw((string)chain["title"], Title);
            string category = QuestMarkerStyle.Category(chain);
            category = category == "campaign" ? "Campaign"
                : category == "repeatable" ? "Repeatable quest"
                : category == "special" ? "Special quest" : "Regular quest";
            GUILayout.Label(category + " · <color=#d6b777>" + QuestInstructionSentence.Escape(status) + "</color>", QuestPanelStyle.status);
            Divider();
        }
        /// <summary>
        /// The leading flexible space right-aligns the button, and the trailing one added when
        /// centered centres it. The style argument is not used, since the Button style is always
        /// applied.
        /// </summary>
        internal static bool Action(string text, GUIStyle ignored = null, bool centered = false)
        { GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); bool value = QuestControllerActions.LayoutButton(text, Button); if (centered) GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); return value; }
        /// <summary>
        /// Draws nothing when neither xp nor coins is positive. The heading depends on the step's
        /// ending flag. The N0 format adds group separators, so 1500 shows as "1,500" in cultures
        /// that use commas, and the dot separator appears only when both rewards show.
        /// </summary>
        internal static void Rewards(JObject step)
        {
            int xp = (int?)step?["xp"] ?? 0; int coins = (int?)step?["coins"] ?? 0;
            if (xp <= 0 && coins <= 0) return;
            Divider(); GUILayout.Label((bool?)step?["ending"] == true ? "Rewards after turn-in" : "Rewards after this objective", Veldador.UI.DialogTheme.Heading);
            GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); GUILayout.Space(10);
            if (xp > 0) GUILayout.Label(xp.ToString("N0") + " XP", Sentence, GUILayout.ExpandWidth(false));
            if (xp > 0 && coins > 0) GUILayout.Label("·", Sentence, GUILayout.Width(12));
            if (coins > 0) { HudArt.Icon(GUILayoutUtility.GetRect(22, 22, GUILayout.Width(22)), "coin"); GUILayout.Space(5); GUILayout.Label(coins.ToString("N0"), Sentence, GUILayout.ExpandWidth(false)); }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        }
    }
}
