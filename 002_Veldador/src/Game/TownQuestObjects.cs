/*
 * Spawns and maintains world objects for active quest objectives in the current town view, and
 * draws the town or server picker. Each frame, Update checks that the session is entered, not in
 * practice and ready, clears everything when the account, town, slot or scene identity changes,
 * and calls Reconcile only when the quest catalog or NPC object reference changes or a retry time
 * passes. Reconcile keeps an existing object when its presentation, parent transform and placement
 * fields are unchanged. Otherwise it rebuilds the object, parented to a placed quest object, an
 * authored target or this component. TownSelection is a separate IMGUI panel that holds the
 * highlighted town for each endpoint and account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    public sealed class TownQuestObjects : MonoBehaviour
    {
        /// <summary>
        /// Maps each entry key to the object spawned for it, so Reconcile can reuse, replace or
        /// destroy it.
        /// </summary>
        private readonly Dictionary<string, View> created = new Dictionary<string, View>();
        private readonly QuestObjectVisibility visibility = new QuestObjectVisibility();
        internal GameFlow Flow { get; private set; }
        internal WorldQuestDialog Dialog { get; private set; }
        /// <summary>
        /// The last catalog and NPC objects handed to Reconcile, compared by reference. Setting
        /// adopted to null forces the next Update to reconcile.
        /// </summary>
        private JObject adopted, adoptedNpcs;
        /// <summary>
        /// The Identity the spawned objects belong to. When it changes, all of them are destroyed.
        /// </summary>
        private string owner;
        /// <summary>
        /// Update reconciles again once this time passes, even if the data is unchanged. Reconcile
        /// sets it to infinity, or to 3 seconds ahead when ground height is not yet known.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// Makes the next Reconcile rebuild every entry and skip the reuse check.
        /// </summary>
        private bool placementDirty;

        private string ViewScene => Flow.session.InDungeon ? "cinder-hollows" : "outside";
        /// <summary>
        /// A null account contributes an empty segment, because string concatenation treats null as
        /// empty. For example, account a1, town t, slot 2 outside gives "a1:t:2:outside".
        /// </summary>
        internal string Identity => (string)Flow.session.Account?["id"] + ":" + Flow.session.SelectedTownId + ":" + Flow.session.SelectedSlot + ":" + ViewScene;

        /// <summary>
        /// Clearing adopted makes the next Update call Reconcile. The dirty flag then stops it from
        /// reusing existing objects.
        /// </summary>
        public void InvalidatePlacement()
        {
            placementDirty = true;
            adopted = null;
        }

        private void OnEnable()
        {
            // Subscribed here and unsubscribed in OnDisable, so a disabled component receives no
            // terrain callbacks.
            TerrainCallbacks.heightmapChanged += TerrainChanged;
            TerrainCallbacks.textureChanged += TerrainTextureChanged;
        }

        private void TerrainChanged(Terrain terrain, RectInt region, bool synced) => InvalidatePlacement();

        private void TerrainTextureChanged(Terrain terrain, string textureName, RectInt region, bool synced)
        {
            // Only edits to the terrain holes texture invalidate placement. Other texture changes
            // leave the objects alone.
            if (textureName == TerrainData.HolesTextureName) InvalidatePlacement();
        }

        private void Awake()
        {
            // Requires a GameFlow on the same GameObject.
            Flow = GetComponent<GameFlow>();
            Dialog = gameObject.AddComponent<WorldQuestDialog>();
            Dialog.Initialize(this);
            gameObject.AddComponent<WorkshopRequestMarkers>();
        }

        private void Update()
        {
            // Visibility is updated every frame, before the gates below. It gets a null catalog in
            // exactly the cases where Update then bails out.
            visibility.Apply(
                Flow.Entered && !Flow.Practice && Flow.session.Ready ? Flow.session.Quests : null,
                Identity,
                ViewScene);
            // Leaving the playable state destroys all objects and drops adopted, so re-entering
            // reconciles from scratch.
            if (!Flow.Entered || Flow.Practice || !Flow.session.Ready) { if (created.Count > 0) Clear(); adopted = null; return; }
            // Until NPC world data arrives, existing objects are left untouched.
            if (Flow.session.NpcWorld == null) return;
            if (owner != Identity) { Clear(); adopted = null; owner = Identity; }
            // The comparison is by reference. A rebuild is triggered only by a replaced catalog or
            // NPC object, or by a retry time that has passed.
            if (ReferenceEquals(adopted, Flow.session.Quests) && ReferenceEquals(adoptedNpcs, Flow.session.NpcWorld) && Time.unscaledTime < retryAt) return;
            adopted = Flow.session.Quests;
            adoptedNpcs = Flow.session.NpcWorld;
            Reconcile(adopted, adoptedNpcs, ViewScene);
        }

        /// <summary>
        /// Walks the active entries for the scene and either keeps or rebuilds one object per key.
        /// Keys that end the pass outside active are destroyed at the end, including keys that were
        /// hidden, duplicated, failed validation or are waiting for ground height. If an actor's
        /// Initialize throws, the exception propagates, and the final cleanup and the reset of
        /// placementDirty do not run.
        /// </summary>
        internal void Reconcile(JObject catalog, JObject npcs, string scene)
        {
            // Any entry that needs a ground height which is not yet available lowers this to 3
            // seconds ahead.
            retryAt = float.PositiveInfinity;
            // The scene searches run at most once per call, and only when some entry needs a
            // rebuild.
            AuthoredQuestTarget[] structures = null;
            QuestInteractionObject[] dynamicObjects = null;
            // active holds the keys kept this pass. activeEntries holds every key seen, and is
            // used to catch duplicates.
            var active = new HashSet<string>();
            var activeEntries = new HashSet<string>();
            foreach (var entry in WorldQuestEntries.Active(catalog, npcs, scene))
            {
                // Hidden objects are skipped and never added to active, so their existing view is
                // removed at the end.
                if (QuestObjectVisibility.Hidden((string)(entry.Step["target"]?["questObjectId"] ?? entry.Step["target"]?["id"]))) continue;
                // The first entry with a key wins. Later duplicates are logged and ignored.
                if (!activeEntries.Add(entry.Key)) { Debug.LogError("Duplicate quest objective: " + entry.Key); continue; }
                View existing;
                created.TryGetValue(entry.Key, out existing);
                string presentation = Presentation(entry);
                // Reuse needs four things: the actor still exists, the presentation is the same,
                // the parent has not moved, rotated or scaled since spawn, and every placement
                // field deep-equals the snapshot taken at creation.
                if (!placementDirty && existing?.Actor != null && existing.Presentation == presentation
                    && existing.Actor.transform.parent != null && existing.ParentMatrix == existing.Actor.transform.parent.localToWorldMatrix
                    && PlacementFields.All(field => JToken.DeepEquals(existing.Target[field], entry.Step["target"]?[field])))
                {
                    // A reused actor receives the fresh entry, and its name follows the current
                    // label.
                    existing.Actor.Entry = entry;
                    Rename(existing.Actor.gameObject, entry);
                    active.Add(entry.Key);
                    continue;
                }
                if (structures == null) structures = UnityEngine.Object.FindObjectsByType<AuthoredQuestTarget>(FindObjectsSortMode.None);
                if (dynamicObjects == null) dynamicObjects = UnityEngine.Object.FindObjectsByType<QuestInteractionObject>(FindObjectsSortMode.None);
                Vector3 authored = WorldQuestEntries.Position(entry.Step);
                string objectId = (string)(entry.Step["target"]?["questObjectId"] ?? entry.Step["target"]?["id"]);
                QuestInteractionObject[] dynamicMatches = dynamicObjects.Where(o => o.Id == objectId).ToArray();
                if (dynamicMatches.Length > 1) { Debug.LogError("Duplicate quest object ID: " + objectId); continue; }
                QuestInteractionObject dynamic = dynamicMatches.FirstOrDefault();
                // Companion dwelling targets take their horizontal position from the placed object
                // instead of the authored coordinates.
                if (dynamic != null && !string.IsNullOrEmpty((string)entry.Step["target"]?["companionDwelling"]))
                    authored = dynamic.transform.position;
                // A qobj- id needs a placed object within 0.25 units horizontally of its authored
                // spot. For example, authored x 10.0 and placed x 10.3 gives 0.3, so the entry is
                // skipped.
                if (objectId != null && objectId.StartsWith("qobj-")) { if (dynamic == null) { Debug.LogWarning("Missing placed quest object: " + objectId); continue; } Vector3 objectDelta = dynamic.transform.position - authored; objectDelta.y = 0; if (objectDelta.magnitude > .25f) { Debug.LogWarning("Export and publish the moved quest object: " + dynamic.displayName); continue; } }
                // Authored targets are matched by entry key, and only when no placed object
                // matched.
                AuthoredQuestTarget[] matches = structures.Where(a => dynamic == null && a.Key == entry.Key).ToArray();
                if (matches.Length > 1) { Debug.LogError("Duplicate quest target: " + entry.Key); continue; }
                AuthoredQuestTarget target = matches.FirstOrDefault();
                if (target != null)
                {
                    Vector3 placed = target.transform.position - authored;
                    placed.y = 0;
                    // A target is dropped if it sits more than 0.25 horizontally off, or if it has
                    // a non-empty targetId that differs from the step's target id. The object then
                    // uses the authored coordinates and is parented to this component.
                    if (placed.magnitude > .25f || !string.IsNullOrEmpty(target.targetId) && target.targetId != (string)entry.Step["target"]["id"])
                    {
                        Debug.LogError("Quest target placement differs from published Quest Studio coordinates: " + entry.Key + ". Publish the new target coordinates before playing. Using the authoritative location.");
                        target = null;
                    }
                }
                float height;
                // An explicit unityHeight wins. Otherwise the ground is probed, and a failed probe
                // schedules a retry in 3 seconds and skips the entry for now.
                if (entry.Step["target"]?["unityHeight"] != null) height = (float)entry.Step["target"]["unityHeight"];
                else if (!NpcGround.TryHeight(authored, out height)) { retryAt = Time.unscaledTime + 3f; continue; }
                // Height comes from the placed object, then the authored target, then the resolved
                // height. A companion dwelling always uses the resolved height.
                authored.y = dynamic != null ? dynamic.transform.position.y : target != null ? target.transform.position.y : height;
                if (!string.IsNullOrEmpty((string)entry.Step["target"]?["companionDwelling"])) authored.y = height;
                // The old view is removed before Add, since Dictionary.Add throws on an existing
                // key.
                Remove(entry.Key);
                var clone = new GameObject("Quest objective: " + WorldQuestEntries.Label(entry.Step));
                clone.transform.position = authored;
                // worldPositionStays is true, so the computed world position survives reparenting.
                if (dynamic != null) clone.transform.SetParent(dynamic.transform, true);
                else if (target != null) clone.transform.SetParent(target.transform, true);
                else clone.transform.SetParent(transform, true);
                var actor = clone.AddComponent<WorldQuestActor>();
                // The target is deep-cloned, so later in-place edits to the catalog cannot alter
                // the reuse comparison. The parent matrix is captured for the same check.
                created.Add(entry.Key, new View { Actor = actor, Target = (JObject)entry.Step["target"].DeepClone(), Presentation = presentation, ParentMatrix = clone.transform.parent.localToWorldMatrix });
                // If Initialize fails, the half-built object is destroyed before the exception is
                // rethrown.
                try
                {
                    actor.Initialize(this, entry, target == null && dynamic == null);
                }
                catch
                {
                    Remove(entry.Key);
                    throw;
                }
                active.Add(entry.Key);
            }
            // Keys are copied with ToArray because Remove modifies the dictionary.
            foreach (string key in created.Keys.Where(key => !active.Contains(key)).ToArray()) Remove(key);
            // Cleared only after a full pass has finished without an exception.
            placementDirty = false;
        }

        /// <summary>
        /// A change in any of these target fields forces a rebuild. Other fields, such as the
        /// label, only rename.
        /// </summary>
        private static readonly string[] PlacementFields = { "id", "questObjectId", "scene", "x", "y", "unityHeight", "companionDwelling" };
        private sealed class View { internal WorldQuestActor Actor; internal JObject Target; internal string Presentation; internal Matrix4x4 ParentMatrix; }

        /// <summary>
        /// A composite key of the visual kind flags. Any difference forces a rebuild. The marker
        /// category counts only for trail entries.
        /// </summary>
        private static string Presentation(NpcQuestEntries.Entry entry) => WorldQuestEntries.IsTrail(entry.Step) + ":" + WorldQuestEntries.IsSlinky(entry.Step) + ":" + MothQuestCompanion.IsMeeting(entry.Step) + ":" + WorkshopRequestMarkers.Handles(entry.Step["target"]) + ":" + (WorldQuestEntries.IsTrail(entry.Step) ? QuestMarkerStyle.Category(entry.Chain) : "");
        private static void Rename(GameObject root, NpcQuestEntries.Entry entry) { var name = "Quest objective: " + WorldQuestEntries.Label(entry.Step); if (root.name != name) root.name = name; }

        /// <summary>
        /// Searches freshly computed active entries, not the spawned objects. Returns default when
        /// no active entry has the key.
        /// </summary>
        internal NpcQuestEntries.Entry Find(string key) => WorldQuestEntries.Active(Flow.session.Quests, Flow.session.NpcWorld, ViewScene).FirstOrDefault(e => e.Key == key);

        /// <summary>
        /// Also drops adoptedNpcs. Callers reset adopted themselves.
        /// </summary>
        private void Clear() { foreach (string key in created.Keys.ToArray()) Remove(key); adoptedNpcs = null; }
        private void Remove(string key)
        {
            View view;
            if (!created.TryGetValue(key, out view)) return;
            if (view.Actor != null)
            {
                var root = view.Actor.gameObject;
                // The object is deactivated first so it disappears at once, since Destroy takes
                // effect later. Outside play mode it is destroyed immediately.
                root.SetActive(false);
                if (Application.isPlaying) Destroy(root); else DestroyImmediate(root);
            }
            created.Remove(key);
        }
        private void OnDisable()
        {
            visibility.Apply(null, null, null);
            TerrainCallbacks.heightmapChanged -= TerrainChanged;
            TerrainCallbacks.textureChanged -= TerrainTextureChanged;
            Clear();
            adopted = null;
        }
        private void OnDestroy() { Clear(); }
    }

    public sealed class TownSelection
    {
        /// <summary>
        /// highlighted is the id of the chosen town row. account is the endpoint:accountId pair the
        /// highlight belongs to.
        /// </summary>
        private string highlighted;
        private string account;
        private Vector2 scroll;
        private Vector2 feedbackScroll;
        private readonly TownInvitationsPanel invitations = new TownInvitationsPanel();

        public void Draw(float width, float height, GameFlow flow)
        {
            var session = flow.session;
            var key = session.endpoint + ":" + (string)session.Account?["id"];
            // When the endpoint or account changes, or the highlighted town leaves the list, the
            // highlight falls back to the preferred town and the list scrolls to the top.
            if (key != account || !session.Towns.Any(t => (string)t["id"] == highlighted)) { account = key; highlighted = session.PreferredTownId; scroll = Vector2.zero; }
            var selected = session.Towns.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == highlighted);
            // The panel is 24% of the width, clamped to 280–320. For example, 1920 gives 460.8,
            // which becomes 320, and 1000 gives 240, which becomes 280.
            float panelWidth = Mathf.Clamp(width * .24f, 280f, 320f);
            GUI.Label(new Rect(32, 22, 400, 52), "Veldador", EntryStyle.Title);
            GUI.Label(new Rect(32, 64, 430, 30), "Every broken thing has a story. Yours begins here.", DialogTheme.Body);

            // The caller's GUI.enabled is restored in the finally block, whatever the buttons
            // changed.
            bool enabled = GUI.enabled;
            var panel = new Rect(width - panelWidth - 24f, 115f, panelWidth, height - 195f);
            PopupHeader.Frame(panel, true);
            PopupHeader.Title(new Rect(panel.x + 16, panel.y + 44, panel.width - 32, 32), session.PublicTowns ? "Choose your server" : "Choose your town");
            GUILayout.BeginArea(new Rect(panel.x + 16, panel.y + 86, panel.width - 32, panel.height - 102));
            // The finally block keeps EndArea paired with BeginArea even if drawing throws.
            try
            {
                scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
                GUI.enabled = enabled && !session.IsWorking;
                DrawTowns(session);
                GUI.enabled = enabled;
                if (session.PublicTowns) GUILayout.Label("Each server is a public town for up to 10 online players. Your Keepers and progress travel with you.", DialogTheme.Body);
                if (session.Towns.Count == 0) GUILayout.Label(session.PublicTowns ? "No servers available. Refresh the list or sign in again." : "No towns available. Refresh the list or sign in again.", DialogTheme.Body);
                GUILayout.EndScrollView();
                string feedback = session.Status;
                // The two default prompts are not shown as feedback.
                if (!string.IsNullOrEmpty(feedback) && feedback != "Choose your town." && feedback != "Choose the town where you want to play.")
                {
                    float feedbackHeight = DialogTheme.Body.CalcHeight(new GUIContent(feedback), panelWidth - 64f);
                    // The feedback box is sized to the text plus 12, capped at 100, and scrolls
                    // beyond that. A 40-high text gets 52.
                    feedbackScroll = GUILayout.BeginScrollView(feedbackScroll, GUILayout.Height(Mathf.Min(100f, feedbackHeight + 12f)));
                    GUILayout.Label(feedback, DialogTheme.Body);
                    GUILayout.EndScrollView();
                }
                // Choosing needs an idle session and a selected town whose full flag is not true.
                // A missing flag counts as not full.
                GUI.enabled = enabled && !session.IsWorking && selected != null && ((bool?)selected["full"]) != true;
                if (GUILayout.Button(session.PublicTowns ? "Choose server" : "Choose town", EntryStyle.Button, GUILayout.Height(56f))) session.SelectTown(highlighted);
                GUI.enabled = enabled && !session.IsWorking;
                if (GUILayout.Button("Refresh list", EntryStyle.Button, GUILayout.Height(56f))) session.RefreshTowns();
                if (session.TownManagementAvailable && GUILayout.Button("Town invitations", EntryStyle.Button, GUILayout.Height(44f))) invitations.Toggle();
                if (GUILayout.Button("Back to sign in", EntryStyle.Button, GUILayout.Height(56f))) flow.SignOut();
            }
            finally { GUILayout.EndArea(); GUI.enabled = enabled; }
            // Drawn outside the area, so the window uses full-screen coordinates.
            invitations.DrawWindow(width, height, session);
        }

        private void DrawTowns(Veldador.Workshop.WorkshopSession session)
        {
            foreach (var town in session.Towns)
            {
                var id = (string)town["id"];
                var name = (string)town["name"];
                var row = GUILayoutUtility.GetRect(0, 56, GUILayout.ExpandWidth(true));
                // The button has empty text with the name as its tooltip. The labels are drawn
                // over it afterwards.
                if (GUI.Button(row, new GUIContent("", name), EntryStyle.Choice)) highlighted = id;
                if (id == highlighted) EntryScreenStyle.DrawTownHighlight(row);
                // The count comes from onlinePlayers, then from the members array length, and is
                // null when neither exists.
                int? players = (int?)town["onlinePlayers"] ?? (town["members"] as JArray)?.Count;
                int? max = (int?)town["maxPlayers"];
                // Three players of max 10 on a public town gives "3 / 10 online". A null or zero
                // max omits the "/ max" part.
                string meta = players == null ? "Players: —" : players + (max > 0 ? " / " + max : "") + (((bool?)town["public"]) == true ? " online" : " players");
                if (((bool?)town["full"]) == true) meta += " · Full";
                var metaStyle = HudArt.Label(12, false, false, TextAnchor.MiddleRight);
                var nameStyle = HudArt.Label(16, true, true, TextAnchor.MiddleLeft);
                float metaWidth = Mathf.Ceil(metaStyle.CalcSize(new GUIContent(meta)).x);
                // The name gets the row width minus 64 of margins, the meta width and a 12 gap,
                // and never goes below zero.
                float nameWidth = Mathf.Max(0f, row.width - 64f - metaWidth - 12f);
                GUI.Label(new Rect(row.x + 32f, row.y + 13f, nameWidth, 30f), FitName(name, nameWidth, nameStyle), nameStyle);
                GUI.Label(new Rect(row.xMax - 32f - metaWidth, row.y + 13f, metaWidth, 30f), meta, metaStyle);
            }
        }

        /// <summary>
        /// Shortens by whole text elements, so surrogate pairs and combining marks are never split.
        /// Returns empty if even the ellipsis does not fit, and the ellipsis alone if no prefix
        /// fits.
        /// </summary>
        private static string FitName(string text, float width, GUIStyle style)
        {
            text ??= "";
            if (style.CalcSize(new GUIContent(text)).x <= width) return text;
            if (style.CalcSize(new GUIContent("…")).x > width) return "";
            var characters = new System.Globalization.StringInfo(text);
            for (int length = characters.LengthInTextElements - 1; length > 0; length--)
            {
                string candidate = characters.SubstringByTextElements(0, length) + "…";
                if (style.CalcSize(new GUIContent(candidate)).x <= width) return candidate;
            }
            return "…";
        }
    }
}
