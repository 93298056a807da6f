/*
 * Puts a clickable loot icon over dead wildlife or NPCs that still hold uncollected loot, and
 * answers cursor and pointer queries for those icons. Each enabled marker registers itself in a
 * static set, and PointerOverUi and TryCursor scan that set to tell when the mouse is over any
 * icon. TryBounds decides each GUI event whether the icon is visible and where its 44-pixel square
 * sits in GUI coordinates. OnGUI draws the icon through DrawButton and, on a click, hands the
 * corpse to WildlifeCombat.Click or NpcLoot.Open. CursorFor picks the arrow, approach or hand
 * cursor from the same loot state plus the player's distance.
 */
using System.Collections.Generic;
using Veldador.Prototype;
using Veldador.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Veldador.Game
{
	// A live GUI target makes defeat discoverably lootable.
	public sealed class CorpseLootMarker : MonoBehaviour
	{
		private WildlifeActor wildlife;
		private NpcActor npc;
		/// <summary>
		/// Shared by all markers and loaded by the first Awake that finds it unset.
		/// </summary>
		static Texture2D lootIcon;
		/// <summary>
		/// OnEnable and OnDisable fill and empty this set, so only enabled markers are hit-tested.
		/// </summary>
		private static readonly HashSet<CorpseLootMarker> active = new HashSet<CorpseLootMarker>();

		void Awake()
		{
			wildlife = GetComponent<WildlifeActor>();
			npc = GetComponent<NpcActor>();
			if (lootIcon == null) lootIcon = Resources.Load<Texture2D>("Cursors/hand");
		}
		void OnEnable() { active.Add(this); }
		void OnDisable() { active.Remove(this); }

		public static bool NpcHasLoot(JObject combat)
		{
			// A missing health value casts to null, and null <= 0 is false, so absent health means
			// no loot; a null combat object also gives false.
			return (int?)combat?["health"] <= 0 &&
			       combat?["corpseLoot"] is JObject loot &&
			       (bool?)loot["collected"] != true &&
			       CombatLootView.HasNpc(loot);
		}

		// Canvas click blocking does not stop a world script that polls the mouse.
		public static bool PointerOverUi
		{
			get
			{
				if (Mouse.current == null) return false;
				Vector2 pointer = Mouse.current.position.ReadValue();
				// Input System positions start at the bottom-left and GUI rects at the top-left,
				// so y is flipped before comparing with TryBounds rects.
				pointer.y = Screen.height - pointer.y;
				foreach (CorpseLootMarker marker in active)
				{
					if (marker != null && marker.TryBounds(out Rect rect) && Inside(rect, pointer)) return true;
				}
				return false;
			}
		}

		internal static bool Inside(Rect rect, Vector2 point)
		{
			// The hit area is the circle inside the square, not the square: for a 44x44 rect the
			// radius is 22, so a point 20 px right and 15 px below centre (distance 25) misses
			// although it lies inside the rect.
			return (point - rect.center).sqrMagnitude <= rect.width * rect.width / 4f;
		}

		/// <summary>
		/// The point must already be in GUI coordinates; this is the same hit test as
		/// PointerOverUi, followed by CursorFor with markerHover set.
		/// </summary>
		public static bool TryCursor(Vector2 point, GameFlow flow, out InteractionCursorKind kind, out string hint)
		{
			kind = InteractionCursorKind.Arrow; hint = null;
			foreach (CorpseLootMarker marker in active)
			{
				if (marker != null && marker.TryBounds(out Rect rect) && Inside(rect, point))
				{
					// The first marker hit wins, and a HashSet gives no fixed order when icons
					// overlap.
					kind = CursorFor(marker.wildlife, marker.npc, flow, out hint, true);
					return true;
				}
			}
			return false;
		}

		public static InteractionCursorKind CursorFor(
			WildlifeActor wildlife, NpcActor npc, GameFlow flow, out string hint, bool markerHover = false)
		{
			hint = null;
			// markerHover lets the icon show a loot cursor while player input is otherwise
			// blocked; every other gate returns the plain arrow.
			if (flow == null || !flow.Entered || flow.Practice || !flow.session.Ready ||
				flow.session.Blocked || (flow.player.InputBlocked && !markerHover) ||
				WildlifeCombat.KeeperDown || NpcLoot.Collecting)
				return InteractionCursorKind.Arrow;
			Vector3 point; float reach;
			if (wildlife != null)
			{
				WildlifeCombat combat = flow.GetComponent<WildlifeCombat>();
				if (combat == null || !combat.CanInteract(wildlife) || wildlife.Health > 0 ||
					!wildlife.HasLoot || wildlife.LootPending || LootContactVisual.IsHidden(wildlife.gameObject) ||
					(flow.GetComponent<WildlifeLoot>()?.Busy ?? false))
					return InteractionCursorKind.Arrow;
				point = wildlife.GroundPosition; reach = wildlife.LootReach;
			}
			else
			{
				if (npc == null || !NpcHasLoot(npc.CombatState) || LootContactVisual.IsHidden(npc.gameObject))
					return InteractionCursorKind.Arrow;
				// NPC corpses use a fixed 2.6-unit reach from their transform, while wildlife
				// supply their own point and reach.
				point = npc.transform.position; reach = 2.6f;
			}
			bool near = Vector3.Distance(flow.player.transform.position, point) <= reach;
			hint = near ? "Inspect loot" : "Move closer to loot";
			return near ? InteractionCursorKind.Hand : InteractionCursorKind.Approach;
		}

		bool TryBounds(out Rect rect)
		{
			rect = default;
			// Wildlife must be dead, hold loot and have no loot pending; NPCs are checked through
			// NpcHasLoot.
			if (wildlife != null ? wildlife.Health > 0 || !wildlife.HasLoot || wildlife.LootPending
			                     : npc == null || !NpcHasLoot(npc.CombatState))
				return false;
			if (LootContactVisual.IsHidden(gameObject)) return false;
			GameFlow flow = GameFlow.Current;
			if (flow == null || !flow.Entered || flow.Practice || KeeperHud.ModalOpen ||
				DesktopSettings.IsOpen || flow.workshop.IsOpen || WildlifeCombat.KeeperDown ||
				Camera.main == null) return false;
			Vector3 center;
			if (wildlife != null)
			{
				// Remote wildlife get a marker only when shared, and none while WildlifeLoot is
				// busy or WildlifeLootPreview is open.
				if ((wildlife.Remote && !wildlife.Shared) ||
					(flow.GetComponent<WildlifeLoot>()?.Busy ?? false) ||
					(flow.GetComponent<WildlifeLootPreview>()?.IsOpen ?? false)) return false;
				center = wildlife.GroundPosition + Vector3.up * 0.55f;
			}
			else center = npc.transform.position + Vector3.up * 0.55f;
			// Beyond 15 units no icon is shown, whatever loot reach CursorFor uses.
			if (Vector3.Distance(flow.player.transform.position, center) > 15f)
				return false;
			Camera camera = Camera.main;
			Vector3 screen = camera.WorldToScreenPoint(center);
			// Points at or behind the near plane would project to mirrored screen positions.
			if (screen.z <= camera.nearClipPlane) return false;
			Vector3 direction = center - camera.transform.position;
			// The ray stops 0.05 short of the centre and skips layer 2 and triggers; a hit on
			// anything outside this corpse's hierarchy means the icon is hidden behind it.
			if (Physics.Raycast(camera.transform.position, direction.normalized, out RaycastHit hit,
				    direction.magnitude - 0.05f, ~(1 << 2), QueryTriggerInteraction.Ignore) &&
			    !hit.transform.IsChildOf(transform))
				return false; // ordinary scenery is not a remote loot button
			// WorldToScreenPoint uses a bottom-left origin, so y is flipped into GUI space before
			// the 44-pixel square is centred on the point.
			rect = new Rect(screen.x - 22f, Screen.height - screen.y - 22f, 44f, 44f);
			// An icon that is partly off screen is dropped, not clamped.
			return rect.xMin >= 0f && rect.xMax <= Screen.width && rect.yMin >= 0f && rect.yMax <= Screen.height;
		}

		void OnGUI()
		{
			using (GraphicsPathDiagnostics.Scope _ = GraphicsPathDiagnostics.Gui(nameof(CorpseLootMarker), Event.current))
			{
				if (MovementHudEvents.Skip(Event.current, false) ||
					!TryBounds(out Rect rect) || !DrawButton(rect, lootIcon)) return;
				GameFlow flow = GameFlow.Current;
				// TryBounds has just checked GameFlow.Current, so it is not null here.
				if (wildlife != null)
					flow.GetComponent<WildlifeCombat>().Click(wildlife);
				else flow.GetComponent<NpcLoot>().Open(npc);
			}
		}

		internal static bool DrawButton(Rect rect, Texture2D icon)
		{
			// GUI matrix, colour and depth are restored in finally, so the caller's state survives
			// even an exception.
			Matrix4x4 old = GUI.matrix;
			Color oldColor = GUI.color;
			int oldDepth = GUI.depth;
			GUI.matrix = Matrix4x4.identity;
			GUI.depth = 20;
			try
			{
				bool inside = Inside(rect, Event.current.mousePosition);
				GUI.color = inside ? Color.white : new Color(1f, 1f, 1f, 0.85f);
				if (icon != null) GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
				GUI.color = oldColor;
				// GUI.Button fires anywhere in the square, so the result is also gated by the
				// circular Inside test; the blank content carries only the tooltip.
				return GUI.Button(rect, new GUIContent("", "Inspect loot"), GUIStyle.none) && inside;
			}
			finally { GUI.matrix = old; GUI.color = oldColor; GUI.depth = oldDepth; }
		}
	}
}
