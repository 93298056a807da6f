using UnityEngine;
using Veldador.Workshop;

namespace Veldador.Game {
// A collider may be on a child, a rigged body, or a lower limb.  Resolve the same
// run-owned root used by the click handlers instead of scanning a fixed hierarchy depth.
public static class InteractionCursorTarget {
	/// <summary>
	/// Checks run in priority order, and the first component type found on the hit or its parents
	/// decides the cursor. hint is null when the target is in range.
	/// </summary>
	public static InteractionCursorKind Resolve(Collider hit, GameFlow flow, out string hint) {
		hint = null;
		if (hit == null || flow == null) return InteractionCursorKind.Arrow;
		Vector3 player = flow.player.transform.position;

		ApparelDisplay display = hit.GetComponentInParent<ApparelDisplay>();
		if (display) return Range(display.Nearby(player), "Apparel display",
			InteractionCursorKind.Hand, out hint);
		BellRoadStop stop = hit.GetComponentInParent<BellRoadStop>();
		if (stop != null) return Range(stop.Near(player), stop.stopName,
			InteractionCursorKind.Hand, out hint);
		HomeStorageCabinet cabinet = hit.GetComponentInParent<HomeStorageCabinet>();
		if (cabinet != null) return Range(cabinet.CursorAvailable, "Storage cabinet",
			InteractionCursorKind.Hand, out hint);
		// Unlike the other checks, this looks only on the collider itself and not on its parents.
		WorkshopRequestStation auditBook = hit.GetComponent<WorkshopRequestStation>();
		if (auditBook != null) {
			// Fail closed during scene/run/data teardown and practice.
			if (flow.Practice || !flow.session.Ready) return InteractionCursorKind.Arrow;
			return Range(auditBook.InRange(), "Request book / cabinet",
				InteractionCursorKind.Hand, out hint);
		}
		WorldQuestActor questPickup = WorldQuestActor.FromCollider(hit);
		if (questPickup != null) {
			// Targets that workshop request markers handle get no pickup cursor here.
			if (WorkshopRequestMarkers.Handles(questPickup.Entry?.Step?["target"]))
				return InteractionCursorKind.Arrow;
			return Range(questPickup.InRange(player), WorldQuestEntries.Label(questPickup.Entry?.Step),
				InteractionCursorKind.Hand, out hint);
		}
		ProvisioningTarget room = hit.GetComponentInParent<ProvisioningTarget>();
		if (room != null) {
			if (room.World == null || room.Data == null) return InteractionCursorKind.Arrow;
			return Range(room.InRange(player), "Planter / grill",
				InteractionCursorKind.Hand, out hint);
		}
		WildlifeActor animal = hit.GetComponentInParent<WildlifeActor>();
		if (animal != null) {
			// Dead animals go to the corpse loot cursor before any combat checks.
			if (animal.Health <= 0) return CorpseLootMarker.CursorFor(animal, null, flow, out hint,
				false);
			WildlifeCombat animalCombat = flow.GetComponent<WildlifeCombat>();
			if (animalCombat == null || !animalCombat.CanInteract(animal) || animal.Health <= 0)
				return InteractionCursorKind.Arrow;
			bool near = animalCombat.InRange(animal);
			return Range(near, near ? null : animal.DisplayName,
				InteractionCursorKind.Knife, out hint);
		}
		GatherPile pile = hit.GetComponentInParent<GatherPile>();
		if (pile != null) {
			TownGathering gathering = flow.GetComponent<TownGathering>();
			if (gathering == null || !gathering.CanRequestCollect || pile.CollectionPending ||
				gathering.Now < pile.AvailableAt) return InteractionCursorKind.Arrow;
			// Gather reach is capped at 1.1, or 85% of the interaction range if that is smaller.
			float limit = Mathf.Min(1.1f, gathering.InteractionRange * .85f);
			bool near = GatheringApproach.InRange(player, pile.transform.position, limit);
			if (!near) hint = "Approach to gather";
			return near ? InteractionCursorKind.Hand : InteractionCursorKind.Approach;
		}
		var npc = hit.GetComponentInParent<NpcActor>();
		if (npc != null) {
			// Combat owns its own rim and bow/eye targeting.  Route its rigged head,
			// hands, knees, body and footwear to the actor root rather than letting an
			// ordinary child mesh look disconnected or non-interactive.
			if (npc.CombatState != null || (string)npc.Data?["scene"] == "cinder-hollows")
				return CombatNpc(npc, flow, out hint);
			if (!npc.Interactable || NpcCombat.Engaged || npc.Escaping) return InteractionCursorKind.Arrow;
			bool near = npc.InRange(player);
			return Range(near, npc.DisplayName, InteractionCursorKind.Talk, out hint);
		}
		var workshop = hit.GetComponentInParent<WorkshopTarget>();
		// Workshops with a doorway, or with no approach point, are not pointer targets here.
		if (workshop == null || workshop.doorway != null || workshop.approach == null)
			return InteractionCursorKind.Arrow;
		bool inside = Veldador.Workshop.WorkshopMouse.CanInteract(workshop, player);
		return Range(inside, workshop.displayName, InteractionCursorKind.Hand, out hint);
	}

	static InteractionCursorKind CombatNpc(NpcActor npc, GameFlow flow, out string hint) {
		hint = null;
		// A attackable NPC whose health threshold has been crossed has become a corpse;
		// live-target eligibility alone must not make the same actor look attackable.
		if ((int?)npc.CombatState?["health"] <= 0)
			return CorpseLootMarker.CursorFor(null, npc, flow, out hint, false);
		if (npc.Escaping || KeeperFaction.Protected(npc.Data) ||
			npc.CombatState?["phase"] != null) return InteractionCursorKind.Arrow;
		if ((int?)npc.CombatState?["health"] <= 0)
			return InteractionCursorKind.Arrow;
		if (flow.Practice || !flow.session.Ready || flow.player.InputBlocked)
			return InteractionCursorKind.Arrow;
		// Cinder-hollows actors are only targetable inside the dungeon while not working.
		if ((string)npc.Data?["scene"] == "cinder-hollows" &&
			(!flow.session.InDungeon || flow.session.IsWorking))
			return InteractionCursorKind.Arrow;
		var combat = flow.GetComponent<NpcCombat>();
		// A scene-authored ring owns its adjacent wanderer after the promotion gate
		// opens: the dim/bright reach therefore belongs to that same actor.
		bool actionable = combat != null && (combat.RingTarget == npc ||
			combat.CanBegin(npc, false));
		if (!actionable) return InteractionCursorKind.Arrow;
		bool inRange = combat.InRange(npc);
		return Range(inRange, npc.DisplayName, InteractionCursorKind.Knife, out hint);
	}

	static InteractionCursorKind Range(bool near, string name,
		InteractionCursorKind kind, out string hint) {
		// Out of range, the cursor drops to its dim or approach variant and gets a "Move closer"
		// hint. Kinds without a dim variant fall back to Arrow.
		hint = near ? null : name + " — Move closer";
		return near ? kind : kind switch {
			InteractionCursorKind.Knife => InteractionCursorKind.DimKnife,
			InteractionCursorKind.Talk => InteractionCursorKind.DimTalk,
			InteractionCursorKind.Hand => InteractionCursorKind.Approach,
			_ => InteractionCursorKind.Arrow
		};
	}
}
}
