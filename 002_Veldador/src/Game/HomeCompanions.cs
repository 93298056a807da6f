/*
 * Keeps a still companion model resting beside each home for every shared companion except the
 * active one, and except the bat while the nearby bat is owned. LateUpdate polls the session about
 * five times a second. It asks NeedsReconcile whether the server state, companion list or active
 * selection changed since the last pass. If so, Reconcile removes and rebuilds residents through
 * CreateResident. NeedsReconcile also stores the snapshot that Reconcile then reads, so it must
 * run first. Leaving normal play, changing keeper or disabling the component clears every resident
 * and the snapshot, which forces a full rebuild next time.
 */
using System.Collections.Generic;
using System.Linq;
using Veldador.Prototype;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game;

/// <summary>Shared companions rest beside their homes and leave or return when their
/// server state changes. The active companion travels instead of resting.</summary>
public sealed class HomeCompanions : MonoBehaviour
{
    /// <summary>
    /// Resolves the active companion from state and list; it is cleared together with the
    /// residents.
    /// </summary>
    private readonly TravellingCompanion.SelectionCache selection = new();
    /// <summary>
    /// Home transform per kind ("dog", "cat", "bat"), found once in Start by object name.
    /// </summary>
    private readonly Dictionary<string, Transform> homes = new();
    /// <summary>
    /// At most one resting companion per kind, keyed like homes.
    /// </summary>
    private readonly Dictionary<string, Resident> residents = new();
    private GameFlow flow;
    private float nextCheck;
    /// <summary>
    /// Account id, town and slot the residents were built for; a different value clears them.
    /// </summary>
    private string keeper;
    /// <summary>
    /// Snapshot last seen by NeedsReconcile. The companion list and the active companion are
    /// compared by reference, the rest by value.
    /// </summary>
    private JArray adoptedPets;
    private JToken adoptedActive;
    private string dogCoat, catCoat, dogHarness, catHarness;
    private int dogGems, catGems;
    /// <summary>
    /// adopted stays false until a snapshot is taken and again after Clear, which forces the next
    /// reconcile.
    /// </summary>
    private bool adopted, nearbyBat;

    private sealed class Resident
    {
        public Transform home;
        public GameObject anchor;
        public string appearance;
    }

    private void Start()
    {
        flow = GetComponent<GameFlow>();
        foreach (var transform in FindObjectsByType<Transform>())
        {
            // If several objects share a home name, the last one enumerated wins.
            var kind = transform.name == "Slinkys House" ? "dog"
                : transform.name == "Moths House" ? "cat"
                : transform.name == "Pips Roost" ? "bat" : null;
            if (kind != null) homes[kind] = transform;
        }
    }

    private void LateUpdate()
    {
        using var timing = new GraphicsPathDiagnostics.Scope("LateUpdate/HomeCompanions");
        // Outside normal entered play no resident may linger, so everything is cleared each frame
        // until the session is usable again.
        if (!flow || !flow.Entered || flow.Practice || !flow.session.Ready || flow.session.Blocked)
        {
            Clear();
            return;
        }
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.2f;
        // A null account gives an empty id part, which still forms a stable key.
        var id = flow.session.Account?["id"] + ":" + flow.session.SelectedTownId + ":" + flow.session.SelectedSlot;
        if (keeper != id)
        {
            Clear();
            keeper = id;
        }
        var state = flow.session.State;
        var pets = flow.session.KeeperSummary?["companions"] as JArray;
        var ownsBat = HomeStoryReveal.OwnsNearbyBat;
        // NeedsReconcile is the left operand, so it always runs and refreshes the snapshot. A
        // resident whose anchor was destroyed elsewhere also triggers a rebuild.
        if (NeedsReconcile(state, pets, ownsBat) || residents.Values.Any(r => r.anchor == null))
        {
            try { Reconcile(state, pets, ownsBat); }
            catch { adopted = false; throw; }
        }
        foreach (var resident in residents.Values)
            if (resident.anchor != null)
            {
                // A hidden home also hides its companion without destroying it.
                var show = resident.home != null && resident.home.gameObject.activeInHierarchy;
                if (resident.anchor.activeSelf != show) resident.anchor.SetActive(show);
            }
    }

    /// <summary>
    /// Returns false only when adopted is set and every value matches the last snapshot. Otherwise
    /// it records the new values and returns true, so a second call with the same inputs returns
    /// false. A new JArray instance counts as a change even when its content is equal.
    /// </summary>
    internal bool NeedsReconcile(JObject state, JArray pets, bool ownsBat)
    {
        var active = selection.Resolve(state, pets);
        var dog = (string)state?["dog"]?["coat"];
        var cat = (string)state?["cat"]?["coat"];
        var dogGem = CompanionAppearance.HarnessKey(state, "dog");
        var catGem = CompanionAppearance.HarnessKey(state, "cat");
        var dogStyle = (string)state?["dog"]?["harnessStyle"];
        var catStyle = (string)state?["cat"]?["harnessStyle"];
        if (dogStyle == dogHarness && catStyle == catHarness
            && dogGems == dogGem && catGems == catGem && adopted && ReferenceEquals(adoptedPets, pets)
            && ReferenceEquals(adoptedActive, active) && dogCoat == dog && catCoat == cat && nearbyBat == ownsBat)
            return false;
        dogHarness = dogStyle;
        catHarness = catStyle;
        dogGems = dogGem;
        catGems = catGem;
        adopted = true;
        adoptedPets = pets;
        adoptedActive = active;
        dogCoat = dog;
        catCoat = cat;
        nearbyBat = ownsBat;
        return true;
    }

    /// <summary>
    /// Relies on adoptedActive, which the preceding NeedsReconcile call set.
    /// </summary>
    private void Reconcile(JObject state, JArray pets, bool ownsBat)
    {
        // Derive the rest. The adopted [active] travels instead of resting.
        var resting = pets == null ? new JToken[0]
            : pets.Where(p => p != adoptedActive && ((string)p["kind"] != "bat" || !ownsBat)).ToArray();
        // Drops residents whose kind no longer has a resting pet, such as one that just became
        // active or the bat once it is owned nearby.
        foreach (var kind in residents.Keys.ToArray())
            if (!resting.Any(p => (string)p["kind"] == kind)) Remove(kind);

        foreach (var pet in resting)
        {
            var kind = (string)pet["kind"];
            // Kinds with no found home, or whose home object was destroyed, get no resident.
            if (!homes.TryGetValue(kind, out var home) || home == null) continue;
            // The key joins coat, name, harness key and style, so a new coat on the dog rebuilds
            // only the dog.
            var appearance = (string)state?[kind]?["coat"] + ":" + pet["name"] + ":"
                + CompanionAppearance.HarnessKey(state, kind) + ":" + state?[kind]?["harnessStyle"];
            // If two pets share a kind, the later one replaces the earlier when their appearances
            // differ.
            if (residents.TryGetValue(kind, out var existing) && (existing.anchor == null || existing.appearance != appearance))
            {
                Remove(kind);
            }
            if (!residents.ContainsKey(kind))
            {
                // Copies the absolute vertical world scale of the player's visual, so resting
                // companions match the player's current size.
                var anchor = CreateResident(home, kind, (string)pet["name"], state, Mathf.Abs(flow.player.visual.lossyScale.y));
                residents[kind] = new Resident { home = home, anchor = anchor, appearance = appearance };
            }
        }
    }

    /// <summary>A still prototype companion placed in its home rest, posed with its
    /// species' resting clip.</summary>
    internal static GameObject CreateResident(Transform home, string kind, string name, JObject state, float scale)
    {
        // The anchor is the object callers keep, toggle and destroy; the preview is built beneath
        // it.
        var anchor = new GameObject("Resting " + kind);
        var content = KeeperCompanionPreview.Create(anchor.transform, KeeperModels.Load(), kind, name, 2);
        // Grounding is disabled before Destroy because Destroy only takes effect later;
        // CompanionRestPlacement positions the model instead.
        var grounding = content.transform.parent.GetComponent<PreviewGrounding>();
        if (grounding)
        {
            grounding.enabled = false;
            Object.Destroy(grounding);
        }
        content.transform.parent.localPosition = Vector3.zero;
        var animation = content.GetComponent<PrototypeAnimation>();
        // It stays disabled when no matching clip is found.
        if (animation) animation.enabled = false;
        // Dogs load from the slinky folder and use Sit, cats use Idle and bats use Sleep. A
        // missing clip leaves whatever pose the preview produced.
        var clip = Resources.LoadAll<AnimationClip>("KeeperSelection/" + (kind == "dog" ? "slinky" : kind))
            .FirstOrDefault(c => c.name == (kind == "dog" ? "Sit" : kind == "cat" ? "Idle" : "Sleep"));
        // Selection clips are sample-animated by PreviewPlayback. Playing the Animation
        // component here falls back to the clip's authored frame 0, leaving tails in
        // their flat bind pose even though the selection page shows the animated rest.
        if (clip)
        {
            // Samples the middle of the clip, for example 1.0 seconds into a 2-second clip.
            clip.SampleAnimation(content, clip.length * 0.5f);
            if (animation)
            {
                // Clip-only mode gives the shared animator an explicit resting pose.
                animation.idle = clip;
                // Setting walk as well keeps the model in the resting clip even if the animator
                // switches to walking.
                animation.walk = clip;
                animation.enabled = true;
            }
        }
        CompanionAppearance.Apply(content, kind, state);
        anchor.transform.localScale = Vector3.one * scale;
        CompanionRestPlacement.Place(home, anchor.transform, content, kind);
        return anchor;
    }

    private void Remove(string kind)
    {
        // Callers pass only kinds present in residents; the indexer throws otherwise.
        var resident = residents[kind];
        // Stop its preview colliders immediately. Their scene Destroy is deferred,
        // but an inactive companion filling the doorway must not define home collision.
        if (resident.anchor != null)
        {
            resident.anchor.SetActive(false);
            Object.Destroy(resident.anchor);
        }
        residents.Remove(kind);
    }

    private void Clear()
    {
        // Keys are copied first because Remove edits the dictionary.
        foreach (var kind in residents.Keys.ToArray()) Remove(kind);
        keeper = null;
        // Coat and harness fields are left as they are; adopted being false alone makes the next
        // NeedsReconcile return true.
        adopted = false;
        adoptedPets = null;
        adoptedActive = null;
        selection.Clear();
    }

    /// <summary>
    /// Disabling or destroying the component removes every resting model with it.
    /// </summary>
    private void OnDisable() => Clear();

    private void OnDestroy() => Clear();
}
