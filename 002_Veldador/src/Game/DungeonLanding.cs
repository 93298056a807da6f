/*
 * Finds a standing spot near a dungeon portal, in the portal's scene. TryReturn prefers the
 * portal's explicit return point, which must share the scene, allowing 2 units of vertical drift
 * and one search ring. Without one it tries 5 units behind the portal, then 25 candidates 4 to 12
 * units behind and up to 4 to either side, accepting results less than 4 units above the portal.
 * TryFind searches rings around a point, drops each candidate onto ground by raycast and tests a
 * capsule for room to stand.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Veldador.Game
{
    public static class DungeonLanding
    {
        public static bool TryReturn(TestDungeonPortal portal, Transform player, out Vector3 result)
        {
            var explicitReturn = portal.returnPoint;
            if (explicitReturn != null)
            {
                // A return point in another scene is rejected outright rather than searched
                // around.
                if (explicitReturn.gameObject.scene != portal.gameObject.scene) { result = default; return false; }
                return TryFind(explicitReturn.position, portal.gameObject.scene, player, out result, 2f, 1);
            }
            if (TryFind(portal.transform.position - portal.transform.forward * 5f, portal.gameObject.scene, player, out result) && result.y < portal.transform.position.y + 4f)
                return true;
            for (float distance = 4f; distance <= 12f; distance += 2f)
            {
                float[] offsets = { 0f, -2f, 2f, -4f, 4f };
                foreach (float lateral in offsets)
                {
                    var preferred = portal.transform.position - portal.transform.forward * distance
                        + portal.transform.right * lateral;
                    if (TryFind(preferred, portal.gameObject.scene, player, out result) && result.y < portal.transform.position.y + 4f)
                        return true;
                }
            }
            return false;
        }

        public static bool TryFind(Vector3 preferred, Scene scene, Transform player, out Vector3 result,
            float maxVerticalOffset = float.PositiveInfinity, int maxRing = 4)
        {
            // Ring 0 is the preferred point alone; each further ring adds 12 points at radius ring
            // * 2, so maxRing 4 gives 49 candidates.
            for (int ring = 0; ring <= maxRing; ring++)
            {
                int steps = ring == 0 ? 1 : 12;
                for (int step = 0; step < steps; step++)
                {
                    float angle = step * Mathf.PI * 2f / steps;
                    var candidate = preferred + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (ring * 2);
                    float height = candidate.y;
                    // The ray starts 30 units above the highest terrain of this scene under the
                    // candidate, so buried candidates still reach the surface.
                    foreach (var terrain in Terrain.activeTerrains)
                    {
                        if (terrain.gameObject.scene != scene) continue;
                        var localPoint = candidate - terrain.transform.position;
                        var size = terrain.terrainData.size;
                        if (localPoint.x < 0 || localPoint.z < 0 || localPoint.x > size.x || localPoint.z > size.z) continue;
                        height = Mathf.Max(height, terrain.SampleHeight(candidate) + terrain.transform.position.y);
                    }
                    var hits = Physics.RaycastAll(new Vector3(candidate.x, height + 30f, candidate.z), Vector3.down,
                        100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    // RaycastAll returns hits in no set order; sorting tries the highest surface
                    // first.
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (var hit in hits)
                    {
                        if (hit.collider.gameObject.scene != scene || IsPlayer(hit.collider, player)) continue;
                        // Slopes with normal.y below .75 are skipped, like other scenes' colliders
                        // and the player.
                        if (hit.normal.y < .75f) continue;
                        var point = hit.point + Vector3.up * .12f;
                        if (Mathf.Abs(point.y - preferred.y) > maxVerticalOffset) continue;
                        bool blocked = false;
                        // The capsule spans .45 to 1.65 above the point with radius .4; triggers
                        // block only when they carry a TestDungeonPortal.
                        var overlaps = Physics.OverlapCapsule(point + Vector3.up * .45f, point + Vector3.up * 1.65f, .4f, Physics.DefaultRaycastLayers,
                            QueryTriggerInteraction.Collide);
                        foreach (var overlap in overlaps)
                        {
                            if (IsPlayer(overlap, player)) continue;
                            if (overlap.isTrigger && overlap.GetComponent<TestDungeonPortal>() == null) continue;
                            blocked = true;
                            break;
                        }
                        if (!blocked) { result = point; return true; }
                    }
                }
            }
            // On failure result still holds the preferred point.
            result = preferred;
            return false;
        }

        private static bool IsPlayer(Collider collider, Transform player)
            => player != null && (collider.transform == player || collider.transform.IsChildOf(player));
    }
}
