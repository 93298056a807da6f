/*
 * Builds a placement index from the terrain trees in one scene and answers whether a point is
 * shaded by trees or free for gathering. The constructor buckets tree positions into 8-unit grid
 * cells and records the largest tree radius. TryPoint maps browser coordinates onto a terrain and
 * rejects the point for steep slopes, water, nearby trunks, overhead colliders or blocking bodies.
 * Water checks run only when an optional GatheringWater is owned here, and Dispose releases it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    /// <summary>Town tree and water geometry sampled for gathering placement.</summary>
    public sealed class GatheringGround : System.IDisposable
    {
        /// <summary>
        /// Keyed by Cell; each entry stores tree x and z, with the y slot holding the trunk radius
        /// rather than a height.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<Vector3>> trees = new();
        /// <summary>
        /// water stays null unless the constructor is asked to exclude water, so every use of it is
        /// null-checked.
        /// </summary>
        private readonly GatheringWater water; private readonly string sceneName; private readonly float maximumTreeRadius;
        public void Dispose() { water?.Dispose(); }

        public GatheringGround(bool excludeWater = false, string sceneName = "VeldadorTown")
        {
            // Only terrains whose scene name matches are read, and TryPoint applies the same
            // filter.
            this.sceneName = sceneName; if (excludeWater) water = new GatheringWater();
            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                if (terrain.gameObject.scene.name != sceneName) continue;
                TreePrototype[] prototypes = terrain.terrainData.treePrototypes;
                foreach (TreeInstance instance in terrain.terrainData.treeInstances)
                {
                    // Prototypes without a prefab, or whose prefab name lacks "tree" in any case,
                    // are left out of the index.
                    GameObject prefab = prototypes[instance.prototypeIndex].prefab; if (prefab == null || !prefab.name.ToLowerInvariant().Contains("tree")) continue;
                    // instance.position is normalized to the terrain, so it is scaled by the
                    // terrain size and offset by the terrain position to get world space.
                    Vector3 p = terrain.transform.position + Vector3.Scale(instance.position, terrain.terrainData.size); Vector2Int cell = Cell(p);
                    // Radius is widthScale with a floor of 0.6, so small instances still block
                    // placement.
                    if (!trees.TryGetValue(cell, out List<Vector3> s)) trees[cell] = s = new List<Vector3>(); s.Add(new Vector3(p.x, Mathf.Max(0.6f, instance.widthScale), p.z));
                    // Tracks the largest blocking distance, e.g. widthScale 2 gives 2.3, which
                    // sets how many cells TryPoint must search.
                    maximumTreeRadius = Mathf.Max(maximumTreeRadius, Mathf.Max(0.6f, instance.widthScale) * 1.15f);
                }
            }
        }

        public bool HasTreeCover(Vector3 point)
        {
            // Scans a 5×5 block of cells, which reaches at least 16 units in every direction and
            // so covers the 12-unit radius, and returns true once a third tree is found within 12
            // units on the XZ plane.
            int score = 0; Vector2Int center = Cell(point);
            for (int dx = -2; dx <= 2; dx++) for (int dz = -2; dz <= 2; dz++)
                if (trees.TryGetValue(center + new Vector2Int(dx, dz), out List<Vector3> source)) foreach (Vector3 tree in source)
                        if (Vector2.Distance(new Vector2(point.x, point.z), new Vector2(tree.x, tree.z)) <= 12f && ++score >= 3) return true;
            return false;
        }

        /// <summary>
        /// Floors each axis, so x = -0.5 falls in cell -1 and x = 8 in cell 1.
        /// </summary>
        private static Vector2Int Cell(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / 8f), Mathf.FloorToInt(p.z / 8f));

        public bool TryPoint(float browserX, float browserY, out Vector3 point, float extraClearance = 0f)
        {
            // x is negated and both axes are divided by 31; for example browser (62, 31) gives
            // world (-2, 0, 1).
            point = new Vector3(-browserX / 31f, 0, browserY / 31f);
            Terrain terrain = null;
            foreach (Terrain item in Terrain.activeTerrains)
            {
                if (item.gameObject.scene.name != sceneName) continue;
                Vector3 local = point - item.transform.position; Vector3 size = item.terrainData.size;
                if (local.x < 0 || local.z < 0 || local.x >= size.x || local.z >= size.z) continue;
                // A steep slope on the first terrain containing the point rejects it at once, and
                // later terrains are not tried.
                if (item.terrainData.GetSteepness(local.x / size.x, local.z / size.z) > 35f) return false;
                terrain = item; break;
            }
            if (terrain == null) return false;
            // Puts the point 0.035 above the sampled ground.
            point.y = terrain.transform.position.y + terrain.SampleHeight(point) + 0.035f;
            if (water != null && water.Covers(point)) return false;

            Vector2Int cell = Cell(point);
            // With a largest radius of 2.3 and no clearance the search spans one cell each way;
            // clearance 10 widens it to ceil(12.3/8) = 2.
            int cellRadius = Mathf.Max(1, Mathf.CeilToInt((maximumTreeRadius + extraClearance) / 8f));
            for (int dx = -cellRadius; dx <= cellRadius; dx++) for (int dz = -cellRadius; dz <= cellRadius; dz++)
                    if (trees.TryGetValue(cell + new Vector2Int(dx, dz), out List<Vector3> source)) foreach (Vector3 tree in source)
                            if (Vector2.Distance(new Vector2(point.x, point.z), new Vector2(tree.x, tree.z)) < tree.y * 1.15f + extraClearance) return false;

            // A hit more than 0.12 above the point within 80 units overhead means something covers
            // it.
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 80, Vector3.down, 80, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!Ignore(hit.collider) && hit.point.y > point.y + 0.12f) return false;
            // The capsule spans 0.55 to 1.45 above the ground with radius 0.5 plus clearance, and
            // any collider that is not ignored blocks the point.
            foreach (Collider collider in Physics.OverlapCapsule(point + Vector3.up * .55f, point + Vector3.up * 1.45f, .5f + extraClearance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!Ignore(collider)) return false;
            return true;
        }
        /// <summary>
        /// Terrain, character controllers, NPCs and existing gather piles never block placement.
        /// </summary>
        private static bool Ignore(Collider collider) => collider is TerrainCollider || collider is CharacterController || collider.GetComponentInParent<NpcActor>() != null || collider.GetComponentInParent<GatherPile>() != null;
    }
}
