/*
 * Builds a runtime navigation mesh for the workshop from selected colliders and answers path
 * queries against it. Start calls Bake and OnDestroy calls Clear, so the mesh lasts as long as
 * this component does.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Veldador.Workshop
{
    public sealed class WorkshopNavigation : MonoBehaviour
    {
        public Collider[] walkingColliders;
        public Transform editableInterior;
        NavMeshData data;
        NavMeshDataInstance instance;
        /// <summary>
        /// The previous instance and its data are removed first, so a second Bake rebuilds the mesh
        /// instead of adding another. Colliders under editableInterior are collected even from
        /// inactive children.
        /// </summary>
        public void Bake()
        {
            if (instance.valid) instance.Remove();
            if (data) {
                // Destroy is used in play mode and DestroyImmediate in the editor, because the
                // editor does not allow deferred destruction outside play mode.
                if (Application.isPlaying) Destroy(data);
                else DestroyImmediate(data);
            }
            var sources = new List<NavMeshBuildSource>();
            foreach (var collider in walkingColliders) Add(collider, sources);
            foreach (var collider in editableInterior.GetComponentsInChildren<Collider>(true)) Add(collider, sources);
            // The build starts from the settings of agent type 0, then overrides the agent size,
            // climb, slope and voxel size. It covers a 500×100×500 box centred on the world
            // origin.
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = .3f; settings.agentHeight = 1.8f; settings.agentClimb = .25f; settings.agentSlope = 45f;
            settings.overrideVoxelSize = true; settings.voxelSize = .1f;
            data = NavMeshBuilder.BuildNavMeshData(settings, sources, new Bounds(Vector3.zero, new Vector3(500,100,500)), Vector3.zero, Quaternion.identity);
            instance = NavMesh.AddNavMeshData(data);
        }
        static void Add(Collider collider, List<NavMeshBuildSource> sources)
        {
            // Only box and mesh colliders become sources; triggers and layer-8 objects are
            // skipped. A box's centre is translated after the world matrix, so it stays in local
            // space and its size is scaled by the transform.
            if (!collider || collider.isTrigger || collider.gameObject.layer == 8) return;
            var source = new NavMeshBuildSource { transform = collider.transform.localToWorldMatrix, area=0 };
            if (collider is MeshCollider mesh) { source.shape = NavMeshBuildSourceShape.Mesh; source.sourceObject=mesh.sharedMesh; }
            else if (collider is BoxCollider box) { source.shape=NavMeshBuildSourceShape.Box; source.transform *= Matrix4x4.Translate(box.center); source.size=box.size; }
            else return;
            sources.Add(source);
        }
        void Start() => Bake();
        public void Clear()
        {
            if (instance.valid) instance.Remove();
            if (data) { if (Application.isPlaying) Destroy(data); else DestroyImmediate(data); }
            data = null;
        }
        void OnDestroy() => Clear();
        /// <summary>
        /// Snaps the start to the mesh within 1.5 units and the destination within 0.7. It returns
        /// true only when the path is complete.
        /// </summary>
        public static bool Route(Vector3 start, Vector3 destination, NavMeshPath path)
        {
            return NavMesh.SamplePosition(start, out var begin, 1.5f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(destination, out var end, .7f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(begin.position, end.position, NavMesh.AllAreas, path)
                && path.status==NavMeshPathStatus.PathComplete;
        }
    }
}
