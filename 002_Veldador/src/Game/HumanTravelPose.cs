/*
 * Poses a humanoid rider each frame for travel: seated on a direwolf mount, or, for the "cloak"
 * form, hovering with a looping tread animation. Bind gathers role-named bones, picks clips, hides
 * cane and parasol meshes and records the original local pose. Sample, run from LateUpdate,
 * replays a clip, resets the root, then bends bones and moves the whole body. Restore undoes this
 * once and is called again on destroy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Veldador.Game {
/// <summary>
/// Runs late so the clip sample and bone edits land after scripts with a lower execution order.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class HumanTravelPose : MonoBehaviour {
	internal const float MountFit = 1.5126051f;
	public float Speed;
	readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
	readonly Dictionary<Renderer, bool> props = new Dictionary<Renderer, bool>();
	Transform anchor, mountBack; Vector3 seatOffset;
	NativeLady native; NativeGentleman gentleman;
	AnimationClip idle, tread;
	Transform flightHip; Vector3 neutralHip; float lastSampleTime = float.NaN, flightBlend;
	const float HoverHeight = .57f;
	string form; bool female, restored;
	Vector3 originalPosition; Quaternion originalRotation;
	TravelCloak cloak;
	RiderScruffGrip scruff;

	public void Bind(string value, Transform origin, Transform mount = null) {
		form = value; anchor = origin;
		// Kept so every sample can put the root back, since sampling a clip may move it.
		originalPosition = transform.localPosition; originalRotation = transform.localRotation;
		native = GetComponent<NativeLady>();
		if (native) native.SampleTravel("Natural idle", 0f);
		gentleman = GetComponent<NativeGentleman>();
		if (gentleman) {
			GentlemanTravelBones.Bind(gentleman, bones); idle = gentleman.Clip("Natural idle");
		} else {
			// Rig bones are keyed by the text after "_walking_" or "_idling_" (9 or 8 characters),
			// so "x_walking_hip" becomes "hip". TryAdd keeps the first match for each role.
			foreach (Transform candidate in (native ? native.Body : gameObject).GetComponentsInChildren<Transform>(true)) {
				female |= candidate.name.StartsWith("rp_sophia_");
				int marker = candidate.name.IndexOf("_walking_");
				int foldedName = 9;
				if (marker < 0) {
					marker = candidate.name.IndexOf("_idling_"); foldedName = 8;
				}
				if (marker >= 0) bones.TryAdd(candidate.name.Substring(marker + foldedName), candidate);
			}
			if (native) { female = true; NativeLadyTravelBones.Bind(native.Body, bones); }
			KeeperModels models = KeeperModels.Load();
			idle = native ? native.Assets.Clip("Natural idle") : female ? models.femaleIdle : models.maleIdle;
		}
		if (mount != null) {
			scruff = new RiderScruffGrip(bones, mount, transform, !gentleman);
			// First throws if the mount has no joint by this name.
			mountBack = mount.GetComponentsInChildren<Transform>().First(t => t.name == "Wolf_Spine_02SHJnt");
			// The seat is stored in the spine joint's local space, so the rider follows the wolf's
			// back as it animates.
			seatOffset = mountBack.InverseTransformPoint(
				anchor.position + (transform.forward * .12f + Vector3.up * 1.38f) * MountFit);
		}
		// Meshes sharing the melee wrist attachment must be inactive while riding.
		foreach (Renderer weapon in GetComponentsInChildren<Renderer>(true))
			if (weapon.GetComponentsInParent<Transform>().Any(t => t.name == "Walking cane" ||
				t.name == "Keeper parasol")) {
				// Original flags are kept so Restore can put each renderer back.
				props[weapon] = weapon.forceRenderingOff; weapon.forceRenderingOff = true;
			}
		if (form == "cloak") {
			tread = gentleman ? gentleman.Clip("Tread water") :
				native ? native.Assets.Clip("Tread water") :
				Resources.Load<AnimationClip>("KeeperSwims/" +
					(female ? "female/" : "male/") + "Tread");
			bones.TryGetValue("hip", out flightHip);
			SampleClip(idle, 0f);
			transform.localPosition = originalPosition;
			transform.localRotation = originalRotation;
			// The hip position at idle frame 0, in the traveler's local space, is the reference
			// that SampleFlight pulls the hip back to.
			if (flightHip) neutralHip = transform.InverseTransformPoint(flightHip.position);
			if (tread == null) Debug.LogWarning("Missing Keeper flight tread animation; using idle.", this);
			if (!native) {
				cloak = new TravelCloak();
				cloak.Attach(gameObject, female);
			}
		}
	}

	void LateUpdate() {
		using (GraphicsPathDiagnostics.Scope _ = new GraphicsPathDiagnostics.Scope("LateUpdate/HumanTravelPose")) {
			Sample(Time.time);
		}
	}

	public void Sample(float time) {
		if (restored || anchor == null || idle == null) return;
		AnimationClip clip = form == "cloak" && tread != null ? tread : idle;
		// Tread plays at 0.7 speed and loops: at time 10 with a 2-second clip, 7 % 2 gives 1
		// second.
		float seconds = time * (clip == tread ? .7f : 1f) % clip.length;
		SampleClip(clip, seconds);
		transform.localPosition = originalPosition; transform.localRotation = originalRotation;
		if (form == "cloak") { SampleFlight(time); cloak?.Animate(time, Speed); return; }
		Vector3 forward = transform.forward, right = transform.right;
		// Female riders point both thighs to the right. Others spread their thighs by side (left
		// -1, right +1). Shins aim down and slightly forward.
		foreach (string side in new[] { "l", "r" }) {
			float sideward = side == "l" ? -1 : 1;
			Aim("upperleg_" + side, "lowerleg_" + side,
				female ? right * .65f + forward * .25f + Vector3.down * .15f :
				forward * .65f + right * sideward * .32f + Vector3.down * .20f);
			Aim("lowerleg_" + side, "foot_" + side, Vector3.down + forward * .12f);
		}
		// Root bone stays keyframed, so move the whole traveler.
		if (bones.TryGetValue("hip", out Transform hip)) {
			Vector3 target = mountBack != null ? mountBack.TransformPoint(seatOffset) :
				anchor.position + (forward * .12f + Vector3.up * 1.38f) * MountFit;
			// Shifting the whole traveler by the hip's offset puts the hip on the seat target
			// without changing any bone rotation.
			transform.position += target - hip.position;
		}
		// Leans spine_01 by 14 degrees and spine_02 by 5 degrees about the traveler's right axis.
		foreach (string spine in new[] { "spine_01", "spine_02" }) {
			if (bones.TryGetValue(spine, out Transform bone))
				bone.rotation = Quaternion.AngleAxis(spine == "spine_01" ? 14 : 5, right) * bone.rotation;
		}
		scruff?.Apply();
	}

	void SampleClip(AnimationClip clip, float time) {
		if (native) native.SampleTravel(clip && clip == tread ? "Tread water" : "Natural idle", time);
		else if (clip && gentleman) gentleman.SampleTravel(clip == tread ? "Tread water" : "Natural idle", time);
		else if (clip) clip.SampleAnimation(gameObject, time);
	}

	void SampleFlight(float time) {
		// The first call uses zero elapsed time; later calls use the non-negative gap since the
		// last sample.
		float seconds = float.IsNaN(lastSampleTime) ? 0f : Mathf.Max(0f, time - lastSampleTime);
		lastSampleTime = time;
		// The blend heads to 1 above speed .08 and to 0 below it, taking .8 seconds for a full
		// change.
		flightBlend = Mathf.MoveTowards(flightBlend, Speed > .08f ? 1 : 0, seconds / .8f);
		float blend = Mathf.SmoothStep(0, 1, flightBlend);
		if (flightHip) transform.position += transform.TransformPoint(neutralHip) - flightHip.position;
		// The hover height bobs by ±.025 with a period of about 3.14 seconds.
		transform.position += Vector3.up * (HoverHeight + Mathf.Sin(time * 2f) * .025f);
		// Bring arms forward through the shoulder.
		HandsForward("upperarm_l", "lowerarm_l", blend);
		HandsForward("upperarm_r", "lowerarm_r", blend);
		// The equipment is parented to the drawn body, so rotating the body about
		// the hip raises and carries her cloak instead of leaving it on a panel.
		if (flightHip) transform.RotateAround(flightHip.position, transform.right, 16f * blend);
	}

	void HandsForward(string upper, string lower, float blend) {
		if (!bones.TryGetValue(upper, out Transform shoulder) || !bones.TryGetValue(lower, out Transform elbow)) return;
		Vector3 current = elbow.position - shoulder.position;
		// At full blend the elbow moves .09 forward, and the shoulder is rotated to match.
		Vector3 target = current + transform.forward * (.09f * blend);
		shoulder.rotation = Quaternion.FromToRotation(current, target) * shoulder.rotation;
	}

	void Aim(string parent, string child, Vector3 direction) {
		if (!bones.TryGetValue(parent, out Transform a) || !bones.TryGetValue(child, out Transform b)) return;
		a.rotation = Quaternion.FromToRotation(b.position - a.position, direction) * a.rotation;
	}

	public void Restore() {
		// The guard makes the OnDestroy call a no-op after an explicit Restore.
		if (restored) return; restored = true;
		cloak?.Clear();
		cloak = null;
		tread = null; flightHip = null;
		foreach (var pair in props) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
		props.Clear();
		SampleClip(idle, 0f);
		transform.localPosition = originalPosition;
		transform.localRotation = originalRotation;
	}

	void OnDestroy() => Restore();
}
}
