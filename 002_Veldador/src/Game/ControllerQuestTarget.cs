/*
 * Turns a collider into a quest focus target, either a workshop request board or a world quest
 * actor, along with a point to aim at. OwnsCollider lets line-of-sight checks ignore the target's
 * own colliders, and Use clicks whichever type was chosen.
 */
using Veldador.Prototype;
using UnityEngine;

namespace Veldador.Game
{
    // Quest actors and request boards use the same controller focus as
    // ordinary world interaction.
    static class ControllerQuestTarget
    {
        internal static bool Resolve(
            Collider hit, GameFlow flow, out Component target, out Vector3 point)
        {
            target = null; point = default;
            // A destroyed or missing collider, flow or player yields no target.
            if (!hit || flow == null || flow.player == null) return false;
            WorkshopRequestStation board = hit.GetComponent<WorkshopRequestStation>();
            if (board != null)
            {
                // Boards are not offered in practice mode, before the session is ready or when the
                // player is out of board range.
                if (flow.Practice || !flow.session.Ready || !board.InRange())
                    return false;
                target = board;
                // The aim point is the board surface nearest to one unit above the player's feet.
                point = hit.ClosestPoint(flow.player.transform.position + Vector3.up);
                return true;
            }
            WorldQuestActor actor = WorldQuestActor.FromCollider(hit);
            // Actors are skipped when they have no current step or when the step's target is
            // handled by workshop request markers.
            if (actor == null || !actor.isActiveAndEnabled ||
                actor.Entry?.Step == null ||
                WorkshopRequestMarkers.Handles(actor.Entry.Step["target"]) ||
                !actor.InRange(flow.player.transform.position)) return false;
            target = actor; point = actor.transform.position; return true;
        }

        /// <summary>
        /// Returns true when the blocking collider belongs to the same quest actor or the same
        /// board as the focus target.
        /// </summary>
        internal static bool OwnsCollider(Component target, Collider hit)
        {
            if (!hit) return false;
            if (target is WorldQuestActor actor)
                return WorldQuestActor.FromCollider(hit) == actor;
            return target is WorkshopRequestStation board &&
                hit.GetComponent<WorkshopRequestStation>() == board;
        }

        internal static bool Use(Component target)
        {
            if (target is WorkshopRequestStation board) { board.Click(); return true; }
            if (target is WorldQuestActor actor) { actor.Click(); return true; }
            return false;
        }
    }
}
