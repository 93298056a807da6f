/*
 * Turns left-clicks in the world into interactions with whatever was clicked. Each Update works
 * out whether a modal UI blocks the world, passes that to the player and camera, and tracks a
 * press and release pair. Drags, right-button holds and presses over UI never count as clicks. On
 * a clean release it raycasts and tries targets in a fixed order: a bell stop, then screen-space
 * wildlife and gather picking when nothing interactive was hit directly, then components on the
 * nearest hit, and lastly a workshop bench. A bench opens the panel only when the player stands
 * near its approach point.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Veldador.Game; using Veldador.Prototype;
namespace Veldador.Workshop
{
    /// <summary>
    /// A lower order runs Update before scripts at the default order, so the player and camera see
    /// this frame's input block.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class WorkshopMouse : MonoBehaviour
    {
        public DesktopPlayer player; public DesktopCamera follow; public WorkshopPanel panel;
        public string message = "Walk through the doorway. Click a nearby bench to work.";
        private Vector2 pressedAt; private bool pendingClick, dragged;
        private void Start() { ((Behaviour)player).enabled = true; ((Behaviour)follow).enabled = true; }
        private void Update()
        {
            // The player and camera are told the modal state every frame, even when no click
            // follows.
            bool modal = TownChat.Typing || GameFlow.BlocksWorld || WildlifeCombat.KeeperDown || panel.IsOpen || DesktopSettings.IsOpen || KeeperHud.ModalOpen; player.InputBlocked = modal; follow.SetInputState(modal, WildlifeLootPreview.PointerOverUi || panel.PointerOverUi || KeeperHud.PointerOverUi); var mouse = Mouse.current;
            // Clearing pendingClick here means a press made before a modal opened cannot fire when
            // released afterwards.
            if (modal || GatheringApproach.CollectionActive(GameFlow.Current) || mouse == null || !Application.isFocused) { pendingClick = false; return; }
            // A press over any UI element never becomes a pending click.
            if (mouse.leftButton.wasPressedThisFrame) { pressedAt = mouse.position.ReadValue(); pendingClick = !WildlifeLootPreview.PointerOverUi && !panel.PointerOverUi && !DesktopSettings.PointerOverButton && !KeeperHud.PointerOverUi; dragged = false; }
            // The 36 threshold is squared, so moving more than 6 pixels after the press, or
            // holding the right button, makes the release a drag.
            if ((mouse.position.ReadValue() - pressedAt).sqrMagnitude > 36f || mouse.rightButton.isPressed) dragged = true;
            if (!mouse.leftButton.wasReleasedThisFrame || !pendingClick) return; pendingClick = false;
            // UI is checked again on release, since the pointer may have moved over UI since the
            // press.
            if (WildlifeLootPreview.PointerOverUi || dragged || KeeperHud.PointerOverUi || panel.PointerOverUi || DesktopSettings.PointerOverButton) return; if (KeeperTravelForm.RequireHuman()) return;
            // Triggers are included up to 100 units, filtered by WorldPointerRaycast.Accepts, and
            // sorted by distance so hits[0] is the nearest accepted collider.
            var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(mouse.position.ReadValue()), 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide).Where(h => WorldPointerRaycast.Accepts(h.collider)).OrderBy(h => h.distance).ToArray();
            var gathering = GameFlow.Current?.GetComponent<TownGathering>(); var hitCollider = hits.Length > 0 ? hits[0].collider : null; var bellStop = hitCollider != null ? hitCollider.GetComponentInParent<BellRoadStop>() : null; if (bellStop != null) { bellStop.Ring(GameFlow.Current); return; }
            // If the nearest collider is one of these types, the screen-space wildlife and gather
            // picking below is skipped, so it cannot take the click from the directly hit object.
            bool interactiveCollider = hitCollider != null && (hitCollider.GetComponentInParent<ProvisioningTarget>() != null || hitCollider.GetComponent<WorkshopRequestStation>() != null || WorldQuestActor.FromCollider(hitCollider) != null || hitCollider.GetComponentInParent<WildlifeActor>() != null || hitCollider.GetComponentInParent<NpcActor>() != null || hitCollider.GetComponentInParent<WorkshopTarget>() != null || hitCollider.GetComponentInParent<HomeStorageCabinet>() != null || hitCollider.GetComponentInParent<GatherPile>() != null);
            if (!interactiveCollider)
            {
                var wildlife = GameFlow.Current?.GetComponent<TownWildlife>(); var wildlifeHit = WildlifePicking.Pick(Camera.main, mouse.position.ReadValue(), wildlife); if (wildlifeHit != null) { wildlifeHit.Click(); return; }
            }
            if (!interactiveCollider && gathering != null) { var gather = GatherPicking.Pick(Camera.main, mouse.position.ReadValue(), gathering.AvailablePiles); if (gather != null) { gather.Collect(); return; } }
            // From here the nearest hit is checked in this order, and the first match wins. The
            // request station is found only on the collider itself, not its parents.
            if (hits.Length == 0) return; RaycastHit hit = hits[0];
            var apparel = hit.collider.GetComponentInParent<ApparelDisplay>(); if (apparel != null) { apparel.Click(); return; }
            var storage = hit.collider.GetComponentInParent<HomeStorageCabinet>(); if (storage != null) { storage.Click(); return; }
            var request = hit.collider.GetComponent<WorkshopRequestStation>(); if (request != null) { request.Click(); return; }
            var worldQuest = WorldQuestActor.FromCollider(hit.collider); if (worldQuest != null) { worldQuest.Click(); return; }
            var provisioning = hit.collider.GetComponentInParent<ProvisioningTarget>(); if (provisioning != null) { provisioning.Click(); return; }
            var wildlifeActor = hit.collider.GetComponentInParent<WildlifeActor>(); if (wildlifeActor != null) { wildlifeActor.Click(); return; }
            var gatherPile = hit.collider.GetComponentInParent<GatherPile>(); if (gatherPile != null) { gatherPile.Collect(); return; }
            var npc = hit.collider.GetComponentInParent<NpcActor>(); if (npc != null) { GameFlow.Current.GetComponent<TownNpcs>().Talk(npc); return; }
            var target = hit.collider.GetComponentInParent<WorkshopTarget>();
            // A null target here is ignored by OpenTarget's own check.
            OpenTarget(target);
        }
        public void OpenTarget(WorkshopTarget target)
        {
            // Targets with a doorway never open the panel.
            if (target == null || target.doorway != null) return;
            if (!CanInteract(target, player.transform.position)) { message = "Move closer to " + target.displayName + ", then click it."; return; }
            message = ""; panel.Open(target);
        }
        public static bool CanInteract(WorkshopTarget target, UnityEngine.Vector3 position)
        {
            if (target == null || target.doorway != null || target.approach == null) return false;
            var offset = position - target.approach.position;
            // The player must be within 1.3 units vertically and 1.7 horizontally of the approach
            // point. An offset of (1, 0.5, 1) is 1.41 away and allowed, and (1.5, 0, 1) is 1.80
            // away and refused.
            return Mathf.Abs(offset.y) < 1.3f && new UnityEngine.Vector2(offset.x, offset.z).magnitude <= 1.7f;
        }
        /// <summary>
        /// Clearing the block on disable keeps the player and camera from staying locked.
        /// </summary>
        private void OnDisable() { if (player != null) player.InputBlocked = false; if (follow != null) follow.SetInputState(false, false); }
    }
}
