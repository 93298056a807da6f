// Unity stand-in: physics queries (rays, sphere and capsule casts, overlaps) against the colliders of active objects in loaded scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static bool queriesHitBackfaces { get; set; }
        public static PhysicsScene defaultPhysicsScene => default;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = default(PhysicsScene).Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come back sorted nearest first, whereas Unity gives RaycastAll hits in no set
        /// order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            default(PhysicsScene).Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// When the buffer is too short, the nearest hits fill it, since the list is sorted first.
        /// Unity makes no promise about which hits a short buffer gets, or in what order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            default(PhysicsScene).Raycast(origin, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 direction = end - start;
            return Raycast(start, direction, out hitInfo, direction.magnitude, layerMask, queryTriggerInteraction);
        }

        // Sweeps report colliders that already overlap the start with distance 0, point zero and the normal against the sweep, as in Unity.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsScene.Fill(default(PhysicsScene).Cast(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), results);

        // A capsule sweep as the union of sphere sweeps spaced along its axis; each collider's nearest hit.
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            radius = Math.Max(0f, radius);
            int count = Mathf.Clamp(Mathf.CeilToInt((point2 - point1).magnitude / Math.Max(radius * 0.5f, 0.01f)), 1, 64);
            var nearest = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i <= count; i++)
                foreach (RaycastHit hit in default(PhysicsScene).Cast(Vector3.Lerp(point1, point2, (float)i / count), direction, radius, maxDistance, layerMask, queryTriggerInteraction))
                    if (!nearest.TryGetValue(hit.collider, out RaycastHit known) || hit.distance < known.distance) nearest[hit.collider] = hit;
            return nearest.Values.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            default(PhysicsScene).Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsScene.Fill(default(PhysicsScene).Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsScene.Fill(default(PhysicsScene).Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        // An ignored pair: a character controller passes through the other collider, and the two send no trigger messages.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignored.Add(Pair(collider1, collider2));
            else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && ignored.Contains(Pair(collider1, collider2));
        internal static bool Ignored(Collider a, Collider b) => ignored.Count > 0 && ignored.Contains(Pair(a, b));
        static (int, int) Pair(Collider a, Collider b) => a.instanceId < b.instanceId ? (a.instanceId, b.instanceId) : (b.instanceId, a.instanceId);

        // Colliders always follow their transforms here, so there is nothing to sync.
        public static void SyncTransforms() { }

        const int AllLayers = ~0;
        // Unity's Physics.queriesHitTriggers: UseGlobal hits triggers.
        internal const bool QueriesHitTriggers = true;
    }

    // A physics scene: the default one queries every loaded scene, a scene's own one only that scene's objects.
    public struct PhysicsScene
    {
        internal SceneData scene;

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = Mathf.Infinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), raycastHits);

        internal static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results?.Length ?? 0);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal always counts triggers here, because the setting is a constant. Unity
            // reads Physics.queriesHitTriggers, which scripts can switch off.
            bool triggers = query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal && Physics.QueriesHitTriggers;
            foreach (Collider c in Collider.ActiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && !triggers) continue;
                if (scene != null && c.gameObject.scene.data != scene) continue;
                yield return c;
            }
        }

        // Each collider's first hit by a ray (radius 0) or a swept sphere, nearest first.
        internal List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (!(length > 1e-9f) || !(maxDistance >= 0f)) return hits;
            direction /= length;
            var ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, query))
            {
                Bounds b = c.WorldBounds();
                b.Expand(2f * radius + 1e-3f);
                if (!b.IntersectRay(ray, out float enter) || enter > maxDistance) continue;
                if (radius > 0f && c.Distance(origin, origin) <= radius) hits.Add(c.Hit(Vector3.zero, -direction, 0f));
                else if (c.Cast(origin, direction, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Colliders within radius of the segment from a to b (a sphere when a == b).
        internal List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<Collider>();
            Bounds area = Shapes.SegmentBounds(a, b, Math.Max(0f, radius));
            foreach (Collider c in Candidates(layerMask, query))
                if (Shapes.Overlap(c.WorldBounds(), area) && c.Distance(a, b) <= radius) found.Add(c);
            return found;
        }
    }

    public static class PhysicsSceneExtensions
    {
        /// <summary>
        /// Every scene gets its own query scope here. In Unity, a scene loaded without a local
        /// physics mode shares the default physics scene, so its queries also see the colliders of
        /// other scenes.
        /// </summary>
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene { scene = scene.data };
    }

    // Trigger messages, once a frame: a trigger and a character controller whose shapes touch.
    internal static class PhysicsHost
    {
        static Dictionary<(int, int), (Collider trigger, Collider mover)> touching = new Dictionary<(int, int), (Collider, Collider)>();

        /// <summary>
        /// Unity also raises trigger messages for colliders moved by a Rigidbody, and raises them
        /// in the fixed-update physics step. Here only character controllers count as movers.
        /// </summary>
        internal static void Step()
        {
            List<Collider> active = Collider.ActiveColliders();
            var now = new Dictionary<(int, int), (Collider trigger, Collider mover)>();
            foreach (Collider mover in active)
            {
                if (!(mover is CharacterController controller)) continue;
                controller.Segment(out Vector3 a, out Vector3 b, out float r);
                Bounds area = Shapes.SegmentBounds(a, b, r);
                foreach (Collider trigger in active)
                    if (trigger.isTrigger && trigger != mover && !Physics.Ignored(trigger, mover)
                        && Shapes.Overlap(trigger.WorldBounds(), area) && trigger.Distance(a, b) <= r)
                        now[(trigger.instanceId, mover.instanceId)] = (trigger, mover);
            }
            var before = touching;
            touching = now;
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Send(pair.Value, "OnTriggerExit");
            foreach (var pair in now)
                Send(pair.Value, before.ContainsKey(pair.Key) ? "OnTriggerStay" : "OnTriggerEnter");
        }

        // Both objects hear the message, each with the other's collider.
        static void Send((Collider trigger, Collider mover) pair, string message)
        {
            if (Object.Alive(pair.trigger.gameObject)) Lifecycle.Send(pair.trigger.gameObject, message, pair.mover);
            if (Object.Alive(pair.mover.gameObject)) Lifecycle.Send(pair.mover.gameObject, message, pair.trigger);
        }
    }
}
