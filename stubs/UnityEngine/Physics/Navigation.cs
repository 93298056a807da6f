// Unity stand-in: navigation meshes (UnityEngine.AI). They keep their settings and sources; paths run straight over the ground.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public sealed class NavMeshData : Object
    {
        internal NavMeshBuildSettings settings;
        internal List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
        internal Bounds localBounds;
        internal Vector3 position;
        internal Quaternion rotation = Quaternion.identity;

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { settings.agentTypeID = agentTypeID; }

        // The built area in world space.
        internal Bounds WorldBounds => OrientedBox.From(Matrix4x4.TRS(position, rotation, Vector3.one), localBounds.center, localBounds.size).WorldBounds();
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.added.Contains(data);
        public void Remove() { if (data != null) NavMesh.added.Remove(data); }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public Transform root { get; set; }
        public bool ignoreFromBuild { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public sealed class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Setting destination only stores it here. In Unity it requests a path, and the agent then
        /// moves along it each frame.
        /// </summary>
        public Vector3 destination { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> added = new List<NavMeshData>();
        static readonly Dictionary<int, NavMeshBuildSettings> settings = new Dictionary<int, NavMeshBuildSettings>
        {
            [0] = new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, voxelSize = 1f / 6f },
        };
        static int lastAgentType;

        public static NavMeshBuildSettings CreateSettings()
        {
            NavMeshBuildSettings created = settings[0];
            created.agentTypeID = ++lastAgentType;
            settings[created.agentTypeID] = created;
            return created;
        }
        // An unknown id gives settings with agentTypeID -1, as in Unity.
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            settings.TryGetValue(agentTypeID, out NavMeshBuildSettings found) ? found : new NavMeshBuildSettings { agentTypeID = -1 };
        public static void RemoveSettings(int agentTypeID) { if (agentTypeID != 0) settings.Remove(agentTypeID); }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            if (!added.Contains(navMeshData)) added.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        /// <summary>
        /// Both overloads ignore the area mask and the filter, agent type included. Unity samples
        /// only the areas and agents they allow, and finds the nearest mesh point in any direction,
        /// not just straight above or below.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) => Sample(sourcePosition, maxDistance, out hit);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => Sample(sourcePosition, maxDistance, out hit);

        /// <summary>
        /// The mask and filter are ignored here too. Unlike Unity, the path never bends around
        /// obstacles and is never partial: it is either complete or invalid.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => Calculate(sourcePosition, targetPosition, path);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => Calculate(sourcePosition, targetPosition, path);

        // The nearest ground (terrain or the top of a solid collider) straight above or below the point, within
        // maxDistance, inside the area of an added navigation mesh.
        static bool Sample(Vector3 point, float maxDistance, out NavMeshHit hit)
        {
            hit = default;
            if (!(maxDistance >= 0f) || !added.Any(d => Object.Alive(d) && d.WorldBounds.Contains(point))) return false;
            float best = float.PositiveInfinity;
            foreach (RaycastHit ground in Physics.RaycastAll(point + Vector3.up * maxDistance, Vector3.down, 2f * maxDistance, ~0, QueryTriggerInteraction.Ignore))
            {
                if (ground.collider is CharacterController) continue;
                float distance = Vector3.Distance(ground.point, point);
                if (distance <= maxDistance && distance < best) { best = distance; hit.position = ground.point; }
            }
            return best <= maxDistance;
        }

        // A straight path when both ends have ground close by.
        static bool Calculate(Vector3 source, Vector3 target, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            const float near = 1f;
            if (Sample(source, near, out NavMeshHit from) && Sample(target, near, out NavMeshHit to))
            {
                path.points = new[] { from.position, to.position };
                path.status = NavMeshPathStatus.PathComplete;
                return true;
            }
            path.points = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }
    }

    public static class NavMeshBuilder
    {
        // Physics colliders under root become sources; render meshes are not collected here.
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            results.Clear();
            if (geometry != NavMeshCollectGeometry.PhysicsColliders) return;
            IEnumerable<Collider> colliders = root != null ? root.GetComponentsInChildren<Collider>() : Object.FindObjectsByType<Collider>();
            foreach (Collider collider in colliders)
            {
                if (!collider.Active || collider.isTrigger || (includedLayerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (markups != null && markups.Any(m => m.ignoreFromBuild && m.root != null && collider.transform.IsChildOf(m.root))) continue;
                Matrix4x4 world = collider.transform.localToWorldMatrix;
                var source = new NavMeshBuildSource { transform = world, area = defaultArea };
                switch (collider)
                {
                    case BoxCollider box: source.shape = NavMeshBuildSourceShape.Box; source.transform = world * Matrix4x4.Translate(box.center); source.size = box.size; break;
                    case SphereCollider sphere: source.shape = NavMeshBuildSourceShape.Sphere; source.transform = world * Matrix4x4.Translate(sphere.center); source.size = Vector3.one * (2f * sphere.radius); break;
                    case CapsuleCollider capsule: source.shape = NavMeshBuildSourceShape.Capsule; source.transform = world * Matrix4x4.Translate(capsule.center); source.size = new Vector3(2f * capsule.radius, capsule.height, 2f * capsule.radius); break;
                    case MeshCollider mesh when mesh.sharedMesh != null: source.shape = NavMeshBuildSourceShape.Mesh; source.sourceObject = mesh.sharedMesh; break;
                    case Collider ground when ground.Heightmap != null: source.shape = NavMeshBuildSourceShape.Terrain; source.transform = Matrix4x4.Translate(ground.transform.position); source.sourceObject = ground.Heightmap; break;
                    default: continue;
                }
                results.Add(source);
            }
        }

        /// <summary>
        /// Unity builds a walkable mesh from the sources. This stub only keeps the settings, a copy
        /// of the source list and the bounds.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            Keep(data, buildSettings, sources, localBounds);
            return data;
        }

        // The build finishes the next frame.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            var kept = sources?.ToList() ?? new List<NavMeshBuildSource>();
            var operation = new AsyncOperation();
            PlayerLoop.NextFrame(() => { Keep(data, buildSettings, kept, localBounds); operation.Finish(); });
            return operation;
        }

        static void Keep(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.settings = buildSettings;
            data.sources = sources?.ToList() ?? new List<NavMeshBuildSource>();
            data.localBounds = localBounds;
        }
    }
}
