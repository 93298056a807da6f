using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Veldador.Game
{
    // View-only pet that preserves its dismount/follow relationship without
    // stealing a human peer's controller. It follows a trail of the keeper's
    // rendered positions.
    public sealed class RemoteKeeperCompanion : MonoBehaviour
    {
        GameObject anchor;
        string appearance, kind;
        Vector3 position;
        Quaternion facing = Quaternion.identity;
        Vector3 previousKeeper;
        readonly List<Vector3> trail = new List<Vector3>();
        RemoteKeeper keeperView;
        CompanionSideFollow sideFollow;
        CompanionLeash leash;
        bool fighting;
        bool placeBeside;

        public void Present(JObject peer)
        {
            // Keep this independent of visible population. The keeper's active
            // fight outranks distance: the follower must visibly remain in
            // combat even when every mob is temporarily out of frame.
            fighting = (bool?)peer["keeperInCombat"] == true;
            if (keeperView == null) keeperView = GetComponent<RemoteKeeper>();
            JObject summon = peer["companions"] as JObject;
            string next = (bool?)summon?["slinky"] == true ? "dog" : (bool?)summon?["cat"] == true ? "cat" : (bool?)summon?["bat"] == true ? "bat" : null;
            // With no summoned companion, any existing pet is removed.
            if (next == null) { Clear(); return; }
            // The pet is rebuilt only when its kind or appearance data changes; an identical
            // update keeps it and its trail.
            string desired = next + ":" + peer[next];
            if (anchor != null && appearance == desired) return;
            Clear();
            kind = next; appearance = desired;
            anchor = new GameObject("Remote companion " + kind);
            anchor.transform.SetParent(transform, false);
            position = previousKeeper = transform.position;
            facing = transform.rotation;
            anchor.transform.position = position;
            GameObject model = KeeperCompanionPreview.Create(anchor.transform, KeeperModels.Load(), kind, kind, 2);
            PreviewGrounding preview = model.transform.parent.GetComponent<PreviewGrounding>();
            // The preview's own grounding is removed so it cannot fight with the follow and
            // footing logic.
            if (preview != null) { preview.enabled = false; Release(preview); }
            model.transform.parent.localPosition = Vector3.zero;
            if (kind == "bat")
            {
                anchor.AddComponent<BatShoulderPerch>().Bind(transform, model);
            }
            // Colliders are turned off so the view-only pet cannot block or be hit by anything.
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            if (kind != "bat")
            {
                model.AddComponent<CompanionTravelMotion>().Bind(kind, anchor.transform);
                model.transform.parent.gameObject.AddComponent<CompanionFooting>().surface = anchor.transform;
            }
            CompanionAppearance.Apply(model, kind, peer);
            if (kind == "dog" || kind == "cat")
            {
                sideFollow = new CompanionSideFollow(transform, anchor.transform, kind);
                // The first frame places the dog or cat straight at its destination, not stepping
                // toward it.
                placeBeside = true;
                leash = anchor.AddComponent<CompanionLeash>();
                leash.Bind(transform, model);
            }
        }

        void LateUpdate()
        {
            using (GraphicsPathDiagnostics.Scope _ = new GraphicsPathDiagnostics.Scope("LateUpdate/RemoteKeeperCompanion"))
            {
                if (anchor == null) return;
                // The bat is handled by its shoulder perch, not by the trail.
                if (kind == "bat") return;
                if (leash) leash.SetCombat(fighting);
                Vector3 keeperPosition = transform.position;
                // The stored pose is reapplied first, because the anchor is a child and moves with
                // the keeper's transform.
                anchor.transform.SetPositionAndRotation(position, facing);
                float step = Mathf.Max(.001f, Time.deltaTime);
                // A jump over 15 units is treated as a teleport, and the trail is reset so the pet
                // does not walk the gap.
                bool blinked = Vector3.Distance(previousKeeper, keeperPosition) > 15;
                previousKeeper = keeperPosition;
                if (blinked) { trail.Clear(); sideFollow?.Reset(); }
                // Points are stored only when 0.12 units apart, and at most 180 are kept, about
                // 21.6 units of path.
                if (trail.Count == 0 || Vector3.Distance(trail[trail.Count - 1], keeperPosition) > .12f) trail.Add(keeperPosition);
                if (trail.Count > 180) trail.RemoveAt(0);
                // The follower keeps a fixed arc-length gap behind the keeper.
                // Sample with the current position appended, then remove it
                // again so the stored trail only holds spaced points.
                trail.Add(keeperPosition); Vector3 destination = TrailPoint(trail, 1.8f); trail.RemoveAt(trail.Count - 1);
                if (sideFollow != null) destination = sideFollow.Destination(keeperPosition, destination);
                Vector3 movement = destination - position;
                // Dogs glide beside the keeper instead of marching into its
                // shadow when the shared trail's equal gap later becomes
                // a strafe. They still ground below like every companion.
                position = sideFollow != null && !blinked && !placeBeside ? sideFollow.Step(destination, keeperPosition, step * 7f) : destination;
                placeBeside = false;
                position = RemoteKeeperPosition.GroundLegacy(position, keeperView != null && keeperView.HasHeight);
                anchor.transform.position = position;
                movement.y = 0;
                // Under about 0.1 units of horizontal movement the pet keeps its heading, so it
                // does not spin in place.
                if (movement.sqrMagnitude > .01f) anchor.transform.rotation = Quaternion.Slerp(anchor.transform.rotation, Quaternion.LookRotation(movement), step * 8f);
                facing = anchor.transform.rotation;
            }
        }

        // Walks back from the newest point of the route by the given
        // arc length and returns the point found there, or the oldest point.
        public static Vector3 TrailPoint(IReadOnlyList<Vector3> route, float spacing)
        {
            if (route.Count == 0) return Vector3.zero;
            float remaining = spacing;
            for (int index = route.Count - 1; index > 0; index--)
            {
                float edge = Vector3.Distance(route[index], route[index - 1]);
                // For example, with spacing 1.8 and a newest edge of 1.0 then 2.0, it returns 0.8
                // along the second edge; near-zero edges are skipped.
                if (edge >= remaining && edge > .0001f) return Vector3.Lerp(route[index], route[index - 1], remaining / edge);
                remaining -= edge;
            }
            return route[0];
        }
        static void Release(Object item)
        {
            if (Application.isPlaying) Destroy(item); else DestroyImmediate(item);
        }

        void Clear()
        {
            // The anchor is deactivated first so it stops showing before its deferred destroy.
            if (anchor != null) { anchor.SetActive(false); Release(anchor); }
            anchor = null; appearance = kind = null; trail.Clear(); sideFollow = null; leash = null;
            placeBeside = false;
        }
        void OnDisable() { Clear(); }
    }
}
