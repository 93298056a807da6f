/*
 * Places four box colliders as walls just outside a terrain's edges, in edit mode as well as play
 * mode. It refreshes on enable and whenever the terrain data size changes.
 */
using UnityEngine;

namespace Veldador.FullTown
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class TerrainMapBoundary : MonoBehaviour
    {
        public Terrain terrain;
        public BoxCollider[] sides = new BoxCollider[4];
        private Vector3 previousSize;

        private void OnEnable() { Refresh(); }
        private void Update()
        {
            if (terrain != null && terrain.terrainData != null && previousSize != terrain.terrainData.size)
                Refresh();
        }

        public void Refresh()
        {
            // Exactly four side entries are needed; a null entry is skipped on its own.
            if (terrain == null || terrain.terrainData == null || sides.Length != 4) return;
            Vector3 size = terrain.terrainData.size;
            // The walls reach 50 below the terrain's origin height and 50 above its top; a terrain
            // 600 high gives boxes 700 tall centred at 300.
            float height = size.y + 100f;
            float centreY = height / 2f - 50f;
            Vector3[] centres =
            {
                new Vector3(-1f, centreY, size.z / 2f), new Vector3(size.x + 1f, centreY, size.z / 2f),
                new Vector3(size.x / 2f, centreY, -1f), new Vector3(size.x / 2f, centreY, size.z + 1f)
            };
            // The first two sides sit at x = -1 and x = size.x + 1, the other two at z = -1 and z
            // = size.z + 1. Each is 2 thick and 4 longer than the edge it covers.
            for (int index = 0; index < 4; index++)
            {
                if (sides[index] == null) continue;
                sides[index].center = centres[index];
                sides[index].size = index < 2
                    ? new Vector3(2f, height, size.z + 4f)
                    : new Vector3(size.x + 4f, height, 2f);
            }
            previousSize = size;
        }
    }
}
