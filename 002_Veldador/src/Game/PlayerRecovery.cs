using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Veldador.Game
{
    // Resync a body that has fallen through the world without disturbing the
    // Keeper's cloud save.
    public static class PlayerRecovery
    {
        /// <summary>
        /// Practice sessions skip the ready and blocked checks; a dead player cannot unstick.
        /// </summary>
        public static bool CanUnstick(GameFlow flow) => flow != null && flow.Entered && flow.player != null && flow.session != null
            && !flow.session.IsWorking && (flow.Practice || flow.session.Ready && !flow.session.Blocked)
            && flow.GetComponent<WildlifeCombat>() is not { Dead: true };

        public static bool Unstick(GameFlow flow)
        {
            if (!CanUnstick(flow)) return false;
            // Actions stop before the body moves so none of them carries on from the old position.
            StopActions(flow); flow.player.ResetToSpawn(); ResetFollowers(flow); return true;
        }

        // Cancels in-flight player actions and moves the body to the location
        // recorded in the given state.
        public static bool MoveToSavedState(GameFlow flow, JObject state)
        {
            StopActions(flow);
            // On a failed restore actions are already stopped but followers are left where they
            // were.
            if (!SavedKeeperLocation.TryRestore(flow.player, state)) return false;
            ResetFollowers(flow); return true;
        }

        static void StopActions(GameFlow flow)
        {
            flow.GetComponent<GatheringApproach>()?.Stop();
            flow.GetComponent<WildlifeLoot>()?.Cancel();
            flow.player.GetComponent<TownMapTravel>()?.Cancel();
            flow.GetComponent<WildlifeCombat>()?.LeaveCombat();
            var actions = KeeperActions.ForPlayer(flow.player); actions?.Cancel(); actions?.SetCombatStance(false);
            // Closes the workshop last, after all movement and combat actions are cancelled.
            flow.workshop?.Close();
        }

        // Companions and the camera catch up with the moved body.
        static void ResetFollowers(GameFlow flow)
        {
            foreach (var companion in flow.GetComponents<TravellingCompanion>()) companion.ResetFollow();
            flow.cameraRig?.SnapToTarget();
        }
    }
}
