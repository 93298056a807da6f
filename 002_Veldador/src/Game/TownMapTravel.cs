using UnityEngine;
using UnityEngine.AI;
using Veldador.Prototype;

namespace Veldador.Game {
    // Walk-to-target automation. A local navmesh baked around the route lets
    // the hero walk it corner by corner.
    public sealed class TownMapTravel : MonoBehaviour {
        private NavMeshData data;
        private NavMeshDataInstance instance;
        private NavMeshBuildSettings settings;
        private Bounds coverage;
        private bool hasSettings;
        private bool building;
        private Vector3[] corners;
        private int corner;
        private int request;
        private Vector3 previous;
        private float stuck;
        private GameFlow flow;
        private string destination;
        public string Status { get; private set; }
        public bool Preparing { get { return building; } }
        public int Revision { get { return request; } }
        public bool Running { get; private set; }
        public bool Active { get { return building || corners != null; } }

        public void Go(GameFlow owner, Vector3 target, string name, bool running = false) {
            flow = owner;
            // A bake is already running and owns the navmesh, so a new request is refused rather
            // than queued.
            if (building) { Status = "Preparing paths. Please wait."; return; }
            Cancel();
            destination = name;
            Running = running;
            // The incremented request becomes this route's ticket; any later Go or Cancel bumps it
            // and makes this coroutine stale.
            StartCoroutine(FindRoute(target, ++request));
        }

        public void Cancel() {
            if (flow != null && flow.workshop.mouse.message == Status) flow.workshop.mouse.message = null;
            // Bumping request invalidates any route still being found, so its result is dropped
            // when it resumes.
            request++; corners = null; stuck = 0; Status = null;
        }

        // Map close releases its own navigation only. A direct-control Esc
        // clears both revision and corners first, so the normal map return
        // cannot make an already-cancelled map claim to own movement.
        public void Release(int expectedRevision) {
            if (request == expectedRevision && Active) Cancel();
        }

        // A baked area is reused only when it contains both endpoints with a
        // small margin.
        public static bool Covers(Bounds bounds, Vector3 start, Vector3 target) {
            // Shrinks by 4 on each side so both endpoints must sit at least 4 units inside the
            // baked area.
            bounds.Expand(-4);
            return bounds.Contains(start) && bounds.Contains(target);
        }

        public static Bounds Region(Vector3 start, Vector3 target) {
            Bounds result = new Bounds(start, Vector3.one);
            result.Encapsulate(target);
            // Adds 100 horizontally and 80 vertically on each side, so routes that detour beyond
            // the straight line between endpoints still fit.
            result.Expand(new Vector3(100, 80, 100));
            return result;
        }

        private System.Collections.IEnumerator FindRoute(Vector3 target, int ticket) {
            Status = "Finding a route to " + destination + "…";
            // Rebakes only when there is no mesh yet or the current one doesn't cover both
            // endpoints with margin.
            if (data == null || !Covers(coverage, transform.position, target)) {
                building = true;
                // The bake uses the hero's own controller dimensions.
                if (!hasSettings) { settings = NavMesh.CreateSettings(); hasSettings = true; }
                CharacterController body = GetComponent<CharacterController>();
                // Radius is floored at 0.3 so a tiny controller still keeps the route off walls.
                settings.agentRadius = Mathf.Max(0.3f, body.radius * transform.lossyScale.x);
                settings.agentHeight = body.height * transform.lossyScale.y;
                settings.agentSlope = body.slopeLimit;
                settings.agentClimb = body.stepOffset;
                settings.overrideVoxelSize = true; settings.voxelSize = 0.15f;
                var sources = new System.Collections.Generic.List<NavMeshBuildSource>();
                var nowalk = new System.Collections.Generic.List<NavMeshBuildMarkup>();
                // The hero and the NPCs are left out of the bake so their
                // colliders do not shape the walkable surface.
                nowalk.Add(new NavMeshBuildMarkup { root = transform, ignoreFromBuild = true });
                foreach (NpcActor npc in Object.FindObjectsByType<NpcActor>()) nowalk.Add(new NavMeshBuildMarkup { root = npc.transform, ignoreFromBuild = true });
                var whole = flow.gameObject.scene;
                foreach (var root in whole.GetRootGameObjects()) {
                    var found = new System.Collections.Generic.List<NavMeshBuildSource>();
                    // Collects physics colliders on every layer of each root, skipping the marked
                    // hero and NPC hierarchies.
                    NavMeshBuilder.CollectSources(root.transform, 0x1FFFFFFF, NavMeshCollectGeometry.PhysicsColliders, 0, nowalk, found);
                    sources.AddRange(found);
                }
                coverage = Region(transform.position, target);
                // The old instance is removed before the data is rebuilt, so queries never see a
                // half-updated mesh.
                if (instance.valid) instance.Remove();
                if (data == null) data = new NavMeshData(settings.agentTypeID);
                yield return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, coverage);
                // Destroyed-object comparison; building stays true here, but the object is gone.
                if (this == null) yield break; // the scene was torn down mid-bake
                instance = NavMesh.AddNavMeshData(data);
                building = false;
            }
            // A leave, death, save/pause, or a newer request owns the world
            // between the await and route installation; discard the stale
            // result's corners/control/status rather than moving the next world.
            if (ticket != request || flow == null || !flow.Entered) yield break;
            var filter = new NavMeshQueryFilter { agentTypeID = settings.agentTypeID, areaMask = NavMesh.AllAreas };
            var path = new NavMeshPath();
            // Both endpoints must lie within 2 units of the mesh and the path must be complete; a
            // partial path counts as no route.
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit from, 2, filter) || !NavMesh.SamplePosition(target, out NavMeshHit to, 2, filter) || !NavMesh.CalculatePath(from.position, to.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) {
                Status = "No safe walking route to " + destination  + "."; flow.workshop.mouse.message = Status; yield break;
            }
            corners = path.corners; corner = 0; previous = transform.position;
            Status = "Walking to " + destination + " · Move or press Esc to cancel";
            flow.workshop.mouse.message = Status;
        }

        // Direction to the next corner; cancels on manual input or a stall.
        public bool TryMove(bool manual, out Vector3 direction) {
            direction = Vector3.zero;
            if (manual || ControllerInput.CancelPressed) { Cancel(); return false; }
            if (corners == null) return false;
            // Skips corners already within 0.3 units horizontally, so several can be passed in one
            // frame.
            while (corner < corners.Length) {
                direction = corners[corner] - transform.position; direction.y = 0;
                if (direction.magnitude > 0.3f) break;
                corner++;
            }
            if (corner == corners.Length) { Cancel(); flow.workshop.mouse.message = "Arrived at " + destination; return false; }
            // Movement under 0.002 per frame adds to the stall timer; any real movement resets it
            // to zero.
            stuck = Vector3.Distance(previous, transform.position) < 0.002f ? stuck + Time.deltaTime : 0;
            previous = transform.position;
            // Two seconds without progress ends the route.
            if (stuck > 2f) { Cancel(); flow.workshop.mouse.message = "Route blocked. Move manually to continue."; return false; }
            direction.Normalize();
            return true;
        }

        void OnDestroy() {
            if (instance.valid) instance.Remove();
            if (data != null) Destroy(data);
            // The agent settings created for the bake are removed along with the mesh and its
            // data.
            if (hasSettings) NavMesh.RemoveSettings(settings.agentTypeID);
        }
    }
}
