/*
 * Resolves a collider into either a bell road stop or a workshop target near the player, with an
 * aim point on the collider. Use then rings the stop or opens the workshop target.
 */
using UnityEngine;
using Veldador.Workshop;

namespace Veldador.Game
{
    // Controller focus for travel stops and workshop targets.
    static class ControllerStationTarget
    {
        internal static bool Resolve(Collider hit, GameFlow flow,
            out Component target, out Vector3 point)
        {
            target = null; point = default;
            if (!hit || flow == null || flow.player == null) return false;
            // A bell road stop found among the parents takes priority over any workshop target.
            BellRoadStop stop = hit.GetComponentInParent<BellRoadStop>();
            if (stop != null)
            {
                // A stop needs the player near it, an online and ready session outside practice
                // mode and dungeons, and the keeper out of combat.
                if (!stop.Near(flow.player.transform.position) || flow.Practice ||
                    !flow.session.Ready || !flow.session.Online || flow.session.InDungeon ||
                    Veldador.Workshop.KeeperPresencePose.InCombat()) return false;
                target = stop;
            }
            else
            {
                WorkshopTarget workshop = hit.GetComponentInParent<WorkshopTarget>();
                if (workshop == null || !WorkshopMouse.CanInteract(
                    workshop, flow.player.transform.position)) return false;
                target = workshop;
            }
            // Both kinds of target aim at the collider point closest to one unit above the
            // player's feet.
            point = hit.ClosestPoint(flow.player.transform.position + Vector3.up);
            return true;
        }

        internal static bool Use(Component target, GameFlow flow)
        {
            if (target is BellRoadStop stop) { stop.Ring(flow); return true; }
            if (target is WorkshopTarget workshop)
            {
                flow.workshop.mouse.OpenTarget(workshop);
                return true;
            }
            return false;
        }
    }
}
