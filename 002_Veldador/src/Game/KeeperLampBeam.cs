/*
 * Each frame, turns a light toward a point 5 units ahead of the feet along the flattened facing,
 * 0.1 above them, easing in over time. A disabled light clears the state, so the next enabled
 * frame snaps straight to the target.
 */
using UnityEngine;

namespace Veldador.Game {
/// <summary>Pure-ish visual smoothing for the worn lantern. This only keeps the turned
/// direction continuous.</summary>
internal sealed class KeeperLampBeam {
	Quaternion rotation;
	bool initialized;

	internal void Apply(Light light, Vector3 feet, Transform facing, float dt) {
		if (!light.enabled) { initialized = false; return; }
		var flat = Vector3.ProjectOnPlane(facing.forward, Vector3.up).normalized;
		// When facing points nearly straight up or down, the flattened vector collapses, so the
		// previous rotation is kept.
		if (flat.sqrMagnitude < .5f) return;
		var target = Quaternion.LookRotation(feet + flat * 5f + Vector3.up * .1f - light.transform.position, Vector3.up);
		// Exponential easing with a 0.16 s time constant stays independent of frame rate. At dt
		// 0.016 it covers about 9.5% of the remaining angle.
		rotation = initialized ? Quaternion.Slerp(rotation, target, 1f - Mathf.Exp(-Mathf.Max(0f, dt) / .16f)) : target;
		initialized = true;
		light.transform.rotation = rotation;
	}
}
}
