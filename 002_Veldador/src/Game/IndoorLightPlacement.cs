/*
 * Decides whether a light fixture is indoors by casting one ray up from just below it. A hit on
 * terrain counts, as does any ancestor of a hit whose name contains roof, ceiling, cave, digger or
 * cellar.
 */
using UnityEngine;

namespace Veldador.Game {
internal static class IndoorLightPlacement {
	/// <summary>
	/// Shared result buffer; any hits past 64 are dropped.
	/// </summary>
	static readonly RaycastHit[] Hits = new RaycastHit[64];

	public static bool IsInside(Transform fixture) {
		if (!fixture.gameObject.scene.IsValid()) return false;
		PhysicsScene physics = fixture.gameObject.scene.GetPhysicsScene();
		bool backfaces = Physics.queriesHitBackfaces;
		// Backface hits are switched on so a roof seen from underneath still counts. The old
		// setting is put back in finally.
		Physics.queriesHitBackfaces = true;
		try {
			int count = physics.Raycast(fixture.position + Vector3.down * .1f, Vector3.up,
				Hits, 80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < count; i++) {
				Collider hit = Hits[i].collider;
				// Ignore the fixture's own meshes.
				if (hit == null || hit.transform.IsChildOf(fixture)) continue;
				if (hit is TerrainCollider) return true; // a dig hole can be ceilingless
				for (Transform t = hit.transform; t != null; t = t.parent) {
					string n = t.name;
					if (Has(n, "roof") || Has(n, "ceiling") || Has(n, "cave") ||
						Has(n, "digger") || Has(n, "cellar")) return true;
				}
			}
			return false;
		} finally { Physics.queriesHitBackfaces = backfaces; }
	}

	static bool Has(string name, string part) =>
		name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
}
}
