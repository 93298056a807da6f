using UnityEngine;

namespace Veldador.Game
{
    /// <summary>Finds where a dropped bag lands: clear ground or a level floor beside the Keeper.</summary>
    public static class GroundDropPlacement
    {
        public static bool TryFind(Transform player, out Vector3 point)
        {
            // The bag goes where the Keeper's lantern is set down, beside the right foot and clear
            // of the leading leg. GroundPoint lifts its answer by the lantern's height, so that
            // lift is taken off again.
            point = KeeperLanternProp.GroundPoint(player.position, player.right, player.forward)
                - Vector3.up * (KeeperLanternProp.Height + .015f);
            // Open ground must pass the gathering checks: no slope, tree, water, roof or obstacle.
            using (var ground = new GatheringGround(true, player.gameObject.scene.name))
                if (ground.TryPoint(-point.x * 31f, point.z * 31f, out Vector3 open)) { point = open; return true; }
            // Otherwise only a floor counts, never terrain that failed those checks. When
            // GroundPoint found no support, nothing lies under its answer.
            return Physics.Raycast(point + Vector3.up * .1f, Vector3.down, out RaycastHit hit, .2f, ~(1 << 2),
                QueryTriggerInteraction.Ignore) && !(hit.collider is TerrainCollider);
        }
    }
}
